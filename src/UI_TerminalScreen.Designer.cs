using System;
using BrineVex.RemoteControl;

namespace BrineVex
{
    partial class UI_TerminalScreen
    {
        class CScreen
        {
            public readonly uint _width, _height, _cmdline_width;
            public readonly GALMERIX_RemoteControl.EScreenResolution _screen_resolution;
            public readonly GALMERIX_RemoteControl.SSymbol[] _symbols;

            public CScreen(GALMERIX_RemoteControl.EScreenResolution screen_resolution, GALMERIX_RemoteControl.SSymbol[] symbols)
            {
                this._screen_resolution = screen_resolution;
                this._symbols = symbols;

                switch (this._screen_resolution)
                {
                    case GALMERIX_RemoteControl.EScreenResolution.HYBRID:
                        this._width = 15;
                        this._height = 6;
                        this._cmdline_width = 16;
                        break;
                    case GALMERIX_RemoteControl.EScreenResolution.NORMAL:
                        this._width = 16;
                        this._height = 7;
                        this._cmdline_width = 16;
                        break;
                    case GALMERIX_RemoteControl.EScreenResolution.DOUBLE:
                        this._width = 32;
                        this._height = 15;
                        this._cmdline_width = 32;
                        break;
                    case GALMERIX_RemoteControl.EScreenResolution.QUADDAMAGE:
                        this._width = 64;
                        this._height = 31;
                        this._cmdline_width = 64;
                        break;

                    default:
                        throw new ArgumentException("Invalid screen resolution", "screen_resolution");
                }

                if (this._symbols.Length != this._width * this._height + this._cmdline_width)
                    throw new ArgumentException("Invalid screen symbols array length", "symbols.Length");
            }
        }


        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._timer_updater = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // _timer_updater
            // 
            this._timer_updater.Enabled = true;
            this._timer_updater.Interval = 1000;
            this._timer_updater.Tick += new System.EventHandler(this._timer_updater_Tick);
            // 
            // UI_TerminalScreen
            // 
            this.Name = "UI_TerminalScreen";
            this.Size = new System.Drawing.Size(290, 253);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.UI_TerminalScreen_Paint);
            this.Resize += new System.EventHandler(this.UI_TerminalScreen_Resize);
            this.ResumeLayout(false);

        }
        private System.Windows.Forms.Timer _timer_updater;

        #endregion
    }
}
