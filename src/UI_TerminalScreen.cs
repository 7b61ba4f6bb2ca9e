/*
 * Draws a remote terminal's text screen from a bitmap font laid out as a 16 by 16 glyph grid.
 * Frames come from the remote-control event into SetScreen, which checks them by building a
 * CScreen and then repaints. Paint draws the screen rows and then one command-line row, scaled to
 * fill the client area. The font is held as two copies whose two-entry palettes hold the fore and
 * back colors in opposite order, so inverted symbols draw from the second copy. A one-second timer
 * asks for a frame when none arrived over a full tick.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using BrineVex.RemoteControl;
using BrineVex.Stream;

namespace BrineVex
{
    public partial class UI_TerminalScreen : Control
    {


        /// <summary>
        /// Each color change rewrites both font palettes, so the next paint uses the new colors.
        /// </summary>
        public override System.Drawing.Color BackColor { get { return base.BackColor; } set { base.BackColor = value; this._ChangePalette(); } }
        public override System.Drawing.Color ForeColor { get { return base.ForeColor; } set { base.ForeColor = value; this._ChangePalette(); } }

        private Image _img_font;
        private Image _img_font_inverted;
        /// <summary>
        /// The palettes are taken from the two font copies, edited in _ChangePalette and assigned
        /// back there.
        /// </summary>
        private ColorPalette _img_font_palette;
        private ColorPalette _img_font_palette_inverted;
        /// <summary>
        /// Size of one glyph cell in source pixels, which is the font image divided by 16 each way.
        /// </summary>
        private Size _sz_symbol;
        private CScreen _screen;
        /// <summary>
        /// Set by the first timer tick after a frame and cleared by each valid frame. A tick that
        /// finds it already set means a whole interval passed with no frame.
        /// </summary>
        private bool _is_penaly;
        /// <summary>
        /// The timer passes its negation to RequestScreenFrame, so the argument is true until the
        /// first valid frame arrives.
        /// </summary>
        private bool _is_ever_updated;

        public Image ImageFont
        {
            get
            {
                return this._img_font;
            }
            set
            {
                if (value == null)
                    this._img_font = this._img_font_inverted = null;
                else
                {
                    // Clone the image and its palette.

                    value = (Image)value.Clone();
                    ColorPalette palette = value.Palette;

                    // Parse the font.

                    int mod_w, mod_h;

                    // The image must split into 16 by 16 glyphs and have a two-entry palette. For
                    // example, 128x256 gives 8x16 cells, while 130x256 is rejected.
                    int div_w = Math.DivRem(value.Width, 16, out mod_w);
                    int div_h = Math.DivRem(value.Height, 16, out mod_h);

                    if (mod_w != 0 || mod_h != 0 || palette == null || palette.Entries.Length != 2)
                        throw new ArgumentException("Invalid format of image", "value");

                    this._sz_symbol = new Size(div_w, div_h);
                    // The images of an earlier font are released.
                    this._img_font?.Dispose();
                    this._img_font_inverted?.Dispose();
                    // Two more clones give the normal and inverted fonts separate palettes. The
                    // intermediate clone is then disposed, leaving the caller's image untouched.
                    this._img_font = (Image)value.Clone();
                    this._img_font_palette = this._img_font.Palette;

                    this._img_font_inverted = (Image)value.Clone();
                    this._img_font_palette_inverted = this._img_font_inverted.Palette;
                    value.Dispose();

                    // Change color palette by the form's colors.

                    this._ChangePalette();
                }
            }
        }

        public UI_TerminalScreen()
        {
            InitializeComponent();

            // Make the control have settings that desired.

            this.SetStyle(ControlStyles.Selectable, false);
            // Double buffering keeps the full repaint from flickering.
            this.SetStyle(ControlStyles.DoubleBuffer, true);

            // Handle events.

            GALMERIX_RemoteControl.EventScreenFrameArrived += SetScreen;
            // The first request passes true. Later requests come from SetScreen and the timer.
            GALMERIX_RemoteControl.RequestScreenFrame(true);
        }

        public void ApplyLocalization()
        {
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Unsubscribing stops the static event from calling this control once its handle is
            // gone.
            GALMERIX_RemoteControl.EventScreenFrameArrived -= SetScreen;
            base.OnHandleDestroyed(e);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // A handle made again after a destroyed one subscribes again; the first one is
            // already subscribed by the constructor.
            GALMERIX_RemoteControl.EventScreenFrameArrived -= SetScreen;
            GALMERIX_RemoteControl.EventScreenFrameArrived += SetScreen;
            base.OnHandleCreated(e);
        }



        /// <summary>
        /// This runs on whatever thread raises the frame event, so the repaint is marshalled to the
        /// UI thread through Invoke. A frame that comes before the handle is kept and painted when
        /// the control first shows.
        /// </summary>
        public void SetScreen(GALMERIX_RemoteControl.EScreenResolution screen_resolution, GALMERIX_RemoteControl.SSymbol[] symbols)
        {
            try
            {
                // CScreen throws ArgumentException for an unknown resolution or for a symbol count
                // other than width*height+cmdline_width. The screen is then cleared, and paint
                // draws only the background.
                this._screen = new CScreen(screen_resolution, symbols);
                this._is_penaly = false;
                this._is_ever_updated = true;

                // A valid frame resets the timer's idle flag, and the control then asks for the
                // next frame with false.
                GALMERIX_RemoteControl.RequestScreenFrame(false);
            }
            catch (ArgumentException)
            {
                this._screen = null;
            }

            if (this.IsHandleCreated)
                this.Invoke(new Action(Refresh));
        }



        private void _ChangePalette()
        {
            // Change image palette by the form's colors.

            if (this._img_font != null && this._img_font_inverted != null)
            {
                // The normal font gets ForeColor at entry 0 and BackColor at entry 1, and the
                // inverted font gets the reverse.
                this._img_font_palette.Entries[0] = this.ForeColor;
                this._img_font_palette.Entries[1] = this.BackColor;

                this._img_font_palette_inverted.Entries[0] = this.BackColor;
                this._img_font_palette_inverted.Entries[1] = this.ForeColor;

                // Assigning the palette back is what applies the change, because the GDI+ Palette
                // getter returns a copy.
                this._img_font.Palette = this._img_font_palette;
                this._img_font_inverted.Palette = this._img_font_palette_inverted;
            }

        }

        private void _timer_updater_Tick(object sender, EventArgs e)
        {
            // The first tick after a frame only sets the flag. A request goes out on a later tick
            // if no frame has cleared it, so with the 1000 ms interval, frames are requested after
            // one to two seconds without one, and only while connected.
            if (!this._is_penaly)
            {
                this._is_penaly = true;
                return;
            }

            if (GALMERIX_Stream.IsConnected)
                GALMERIX_RemoteControl.RequestScreenFrame(!this._is_ever_updated);
        }

        private void UI_TerminalScreen_Paint_DrawSymbol(Graphics graphics, GALMERIX_RemoteControl.SSymbol symbol, float cordx, float cordy, SizeF sz_matrix)
        {
            // The low four bits of Symbol choose the grid column and bits 4 to 7 choose the row.
            // For example, 0x41 takes column 1 and row 4, at source x = 1*w and y = 4*h.
            graphics.DrawImage(
                (symbol.SymbolFlags & GALMERIX_RemoteControl.ESymbolFlags.Inverted) == 0 ? this._img_font : this._img_font_inverted,
                new RectangleF(new PointF(cordx, cordy), sz_matrix),
                new RectangleF(this._sz_symbol.Width * (symbol.Symbol & 15), this._sz_symbol.Height * ((symbol.Symbol >> 4) & 15), this._sz_symbol.Width, this._sz_symbol.Height),
                GraphicsUnit.Pixel);
        }

        private void UI_TerminalScreen_Paint(object sender, PaintEventArgs e)
        {
            Size control_size = this.ClientSize;
            Graphics graphics = e.Graphics;
            // A local copy keeps a frame that replaces _screen mid-paint from mixing two screens
            // in one paint.
            CScreen screen = this._screen;
            // SourceCopy with nearest-neighbour scaling copies glyph pixels without blending,
            // which keeps the enlarged font sharp.
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

            if (this._img_font != null && this._img_font_inverted != null && screen != null)
            {
                int symbol_idx;
                float cx, cy;

                symbol_idx = 0;
                // Cell width is the client width divided by the command-line width, and cell
                // height is the client height divided by the screen rows plus one command-line
                // row. For example, NORMAL in 290x253 gives 18.125 by 31.625.
                SizeF sz_matrix = new SizeF(control_size.Width / ((float)screen._cmdline_width), control_size.Height / ((float)(screen._height + 1)));

                // Paint the main screen.

                cx = (float)(screen._cmdline_width - screen._width) * sz_matrix.Width / 2f + 0.005f;
                cy = 0.005f;
                for (int i = 0; i < screen._height; i++)
                {
                    // A screen narrower than the command line is centred; HYBRID's 15 columns
                    // are shifted by half a cell.
                    cx = (float)(screen._cmdline_width - screen._width) * sz_matrix.Width / 2f + 0.005f;
                    for (int j = 0; j < screen._width; j++)
                    {
                        UI_TerminalScreen_Paint_DrawSymbol(graphics, screen._symbols[symbol_idx++], cx, cy, sz_matrix);
                        cx += sz_matrix.Width;
                    }
                    cy += sz_matrix.Height;
                }

                // Paint the command line.

                cx = 0.005f;
                // The command-line symbols follow the screen rows in the same array, so symbol_idx
                // goes on from where the screen loop stopped.
                for (int i = 0; i < screen._cmdline_width; i++)
                {
                    UI_TerminalScreen_Paint_DrawSymbol(graphics, screen._symbols[symbol_idx++], cx, cy, sz_matrix);
                    cx += sz_matrix.Width;
                }
            }
        }

        private void UI_TerminalScreen_Resize(object sender, EventArgs e)
        {
            // Cell size depends on ClientSize, so a resize repaints the whole control.
            this.Invalidate();
        }
    }
}
