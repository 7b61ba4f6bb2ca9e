/*
 * Shows an on-screen keypad of owner-drawn buttons and turns mouse clicks, keyboard keys and
 * pasted text into remote-control key codes. Every press goes through _KeyDown, which raises
 * RemoteControlKeyPressed and then highlights the matching button; the constructor subscribes
 * GALMERIX_RemoteControl.SendKeyPress to that event, so each press is passed on. The constructor
 * links each designer button to its key and label and records the pair in _dict_buttons, which
 * _KeyDown and _KeyUp scan to set the pressed look. CButton maps special keys in OnKeyDown and
 * printable characters in OnKeyPress. It reaches this control through its Parent, so each button
 * must sit directly inside a UI_TerminalKeyboard.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

using BrineVex.RemoteControl;
using System.Drawing;

namespace BrineVex
{
  public partial class UI_TerminalKeyboard : UserControl
  {
    // Events
    //
    public event Action<GALMERIX_RemoteControl.EKey> RemoteControlKeyPressed;

    // _KeyPressed
    // - to be called by key button implementation
    //
    void _KeyPressed(GALMERIX_RemoteControl.EKey key)
    {
      // The delegate is copied to a local first, so a handler removed between the null check and
      // the call cannot leave a null delegate to invoke.
      Action<GALMERIX_RemoteControl.EKey> key_pressed = RemoteControlKeyPressed;
      if (key_pressed != null)
        key_pressed(key);
    }

    /// <summary>
    /// The event is raised before the highlight changes. Character codes cast from bytes have no
    /// entry in _dict_buttons, so for them every button ends up unpressed.
    /// </summary>
    void _KeyDown(GALMERIX_RemoteControl.EKey key)
    {
      // Fire pressed event
      _KeyPressed(key);

      // Repaint buttons
      foreach (var pair in _dict_buttons)
        pair.Value.IsPressed = (pair.Key == key);
    }
    /// <summary>
    /// Clears every highlight, not just the last one, because the key-up and mouse-up callers do
    /// not say which key was released.
    /// </summary>
    void _KeyUp()
    {
      // Repaint buttons
      foreach (var button in _dict_buttons.Values)
        button.IsPressed = false;
    }

    /// <summary>
    /// Maps each on-screen key to its button. The constructor fills it, and each key may appear
    /// only once because Add throws on a duplicate.
    /// </summary>
    Dictionary<GALMERIX_RemoteControl.EKey, CButton> _dict_buttons = new Dictionary<GALMERIX_RemoteControl.EKey, CButton>();

    // Constructor
    //
    public UI_TerminalKeyboard()
    {
      // Must run first: the button fields are null until the designer code creates them.
      InitializeComponent();

      // Lets the control itself take focus.
      SetStyle(ControlStyles.Selectable, true);

      {
        // Each block records the button in the map, sets the key that a mouse click sends and sets
        // the label that OnPaint draws.
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.ArrowLeft, _btn_arrow_left);
        _btn_arrow_left._key = GALMERIX_RemoteControl.EKey.ArrowLeft;
        _btn_arrow_left._text = "\u25C4";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.ArrowRight, _btn_arrow_right);
        _btn_arrow_right._key = GALMERIX_RemoteControl.EKey.ArrowRight;
        _btn_arrow_right._text = "\u25BA";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.ArrowUp, _btn_arrow_up);
        _btn_arrow_up._key = GALMERIX_RemoteControl.EKey.ArrowUp;
        _btn_arrow_up._text = "\u25B2";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.ArrowDown, _btn_arrow_down);
        _btn_arrow_down._key = GALMERIX_RemoteControl.EKey.ArrowDown;
        _btn_arrow_down._text = "\u25BC";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.SoftLeft, _btn_soft_left);
        _btn_soft_left._key = GALMERIX_RemoteControl.EKey.SoftLeft;
        _btn_soft_left._text = "\u25CF__";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.SoftRight, _btn_soft_right);
        _btn_soft_right._key = GALMERIX_RemoteControl.EKey.SoftRight;
        _btn_soft_right._text = "__\u25CF";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.Home, _btn_home);
        _btn_home._key = GALMERIX_RemoteControl.EKey.Home;
        _btn_home._text = "Home";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.End, _btn_end);
        _btn_end._key = GALMERIX_RemoteControl.EKey.End;
        _btn_end._text = "End";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.PageUp, _btn_page_up);
        _btn_page_up._key = GALMERIX_RemoteControl.EKey.PageUp;
        // The page keys use a line break in their labels to split the text over two lines.
        _btn_page_up._text = "Page" + Environment.NewLine + "Up";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.PageDown, _btn_page_down);
        _btn_page_down._key = GALMERIX_RemoteControl.EKey.PageDown;
        _btn_page_down._text = "Page" + "\r\n" + "Down";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.AltTab, _btn_alt_tab);
        _btn_alt_tab._key = GALMERIX_RemoteControl.EKey.AltTab;
        _btn_alt_tab._text = "AltTab";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.Zero, _btn_0);
        _btn_0._key = GALMERIX_RemoteControl.EKey.Zero;
        _btn_0._text = "0";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.One, _btn_1);
        _btn_1._key = GALMERIX_RemoteControl.EKey.One;
        _btn_1._text = "1";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.Two, _btn_2);
        _btn_2._key = GALMERIX_RemoteControl.EKey.Two;
        _btn_2._text = "2";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.Three, _btn_3);
        _btn_3._key = GALMERIX_RemoteControl.EKey.Three;
        _btn_3._text = "3";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.Four, _btn_4);
        _btn_4._key = GALMERIX_RemoteControl.EKey.Four;
        _btn_4._text = "4";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.Five, _btn_5);
        _btn_5._key = GALMERIX_RemoteControl.EKey.Five;
        _btn_5._text = "5";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.Six, _btn_6);
        _btn_6._key = GALMERIX_RemoteControl.EKey.Six;
        _btn_6._text = "6";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.Seven, _btn_7);
        _btn_7._key = GALMERIX_RemoteControl.EKey.Seven;
        _btn_7._text = "7";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.Eight, _btn_8);
        _btn_8._key = GALMERIX_RemoteControl.EKey.Eight;
        _btn_8._text = "8";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.Nine, _btn_9);
        _btn_9._key = GALMERIX_RemoteControl.EKey.Nine;
        _btn_9._text = "9";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.Comma, _btn_comma);
        _btn_comma._key = GALMERIX_RemoteControl.EKey.Comma;
        _btn_comma._text = ",";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.Backspace, _btn_backspace);
        _btn_backspace._key = GALMERIX_RemoteControl.EKey.Backspace;
        _btn_backspace._text = "\u2190";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.Clear, _btn_clear);
        _btn_clear._key = GALMERIX_RemoteControl.EKey.Clear;
        _btn_clear._text = "Del";
      }
      {
        _dict_buttons.Add(GALMERIX_RemoteControl.EKey.Enter, _btn_enter);
        _btn_enter._key = GALMERIX_RemoteControl.EKey.Enter;
        _btn_enter._text = "Enter";
      }

      // Wires every press on this keypad straight to the remote-control sender.
      RemoteControlKeyPressed += GALMERIX_RemoteControl.SendKeyPress;
    }

    public void ApplyLocalization()
    {
    }

    #region Buttons
    /// <summary>
    /// Owner-drawn key. The outer control assigns its key code and label after construction, and
    /// the key sends input through the outer control rather than raising events of its own.
    /// </summary>
    public class CButton : Control
    {
      #region Attributes
      /// <summary>
      /// Set by the mouse enter, leave and up handlers and read only by OnPaint to choose the hot
      /// look.
      /// </summary>
      bool _is_mouse_over = false;

      bool _is_pressed = false;
      public bool IsPressed
      {
          get { return _is_pressed; }
          set
          {
              // Repaints only when the state actually changes, so the loops in _KeyDown and _KeyUp
              // can assign every button without redrawing all of them.
              if (_is_pressed != value)
              {
                  _is_pressed = value;
                  Invalidate();
              }
          }
      }

      /// <summary>
      /// Shared by all buttons. Typed and pasted characters are converted to single bytes in code
      /// page 1251, and those byte values become key codes.
      /// </summary>
      static Encoding _encoding = Encoding.GetEncoding(1251);

      /// <summary>
      /// Assigned by the outer constructor. OnMouseDown sends it, and _dict_buttons uses the same
      /// value to find this button.
      /// </summary>
      internal GALMERIX_RemoteControl.EKey _key;
      internal string _text;
      #endregion

      // Constructors
      //
      public CButton()
      {
      }

      // Overrides
      //
      protected override bool ProcessDialogKey(Keys keyData)
      {
        // Returning false for these keys stops the dialog-key chain from using them for focus
        // moves or accept and cancel actions. They then reach OnKeyDown, which maps them to remote
        // keys.
        switch (keyData)
        {
        case Keys.Left:
        case Keys.Right:
        case Keys.Up:
        case Keys.Down:
        case Keys.Escape:
        case Keys.Enter:
        case Keys.Home:
        case Keys.End:
        case Keys.PageUp:
        case Keys.PageDown:
        case Keys.Tab:
          return false;
        default:
          return base.ProcessDialogKey(keyData);
        }
      }

      protected override void OnKeyDown(KeyEventArgs kevent)
      {
        // Reset first, so that a key with no mapping still produces a KeyPress for OnKeyPress to
        // handle.
        kevent.SuppressKeyPress = false;

        // Handle arrows and enter
        //
        GALMERIX_RemoteControl.EKey? key_to_press = null;

        // Without modifiers, only navigation keys, numeric-keypad keys, Back and Delete are
        // mapped. Escape becomes SoftLeft and Enter becomes SoftRight, not Enter. Top-row digits
        // and letters stay unmapped and arrive through OnKeyPress instead.
        if (!kevent.Control && !kevent.Alt && !kevent.Shift)
        {
          if (kevent.KeyCode == Keys.Left)
            key_to_press = GALMERIX_RemoteControl.EKey.ArrowLeft;
          else if (kevent.KeyCode == Keys.Right)
            key_to_press = GALMERIX_RemoteControl.EKey.ArrowRight;
          else if (kevent.KeyCode == Keys.Up)
            key_to_press = GALMERIX_RemoteControl.EKey.ArrowUp;
          else if (kevent.KeyCode == Keys.Down)
            key_to_press = GALMERIX_RemoteControl.EKey.ArrowDown;
          else if (kevent.KeyCode == Keys.Escape)
            key_to_press = GALMERIX_RemoteControl.EKey.SoftLeft;
          else if (kevent.KeyCode == Keys.Enter)
            key_to_press = GALMERIX_RemoteControl.EKey.SoftRight;
          else if (kevent.KeyCode == Keys.Home)
            key_to_press = GALMERIX_RemoteControl.EKey.Home;
          else if (kevent.KeyCode == Keys.End)
            key_to_press = GALMERIX_RemoteControl.EKey.End;
          else if (kevent.KeyCode == Keys.PageUp)
            key_to_press = GALMERIX_RemoteControl.EKey.PageUp;
          else if (kevent.KeyCode == Keys.PageDown)
            key_to_press = GALMERIX_RemoteControl.EKey.PageDown;
          else if (kevent.KeyCode == Keys.Tab)
            key_to_press = GALMERIX_RemoteControl.EKey.AltTab;
          else if (kevent.KeyCode == Keys.NumPad0)
            key_to_press = GALMERIX_RemoteControl.EKey.Zero;
          else if (kevent.KeyCode == Keys.NumPad1)
            key_to_press = GALMERIX_RemoteControl.EKey.One;
          else if (kevent.KeyCode == Keys.NumPad2)
            key_to_press = GALMERIX_RemoteControl.EKey.Two;
          else if (kevent.KeyCode == Keys.NumPad3)
            key_to_press = GALMERIX_RemoteControl.EKey.Three;
          else if (kevent.KeyCode == Keys.NumPad4)
            key_to_press = GALMERIX_RemoteControl.EKey.Four;
          else if (kevent.KeyCode == Keys.NumPad5)
            key_to_press = GALMERIX_RemoteControl.EKey.Five;
          else if (kevent.KeyCode == Keys.NumPad6)
            key_to_press = GALMERIX_RemoteControl.EKey.Six;
          else if (kevent.KeyCode == Keys.NumPad7)
            key_to_press = GALMERIX_RemoteControl.EKey.Seven;
          else if (kevent.KeyCode == Keys.NumPad8)
            key_to_press = GALMERIX_RemoteControl.EKey.Eight;
          else if (kevent.KeyCode == Keys.NumPad9)
            key_to_press = GALMERIX_RemoteControl.EKey.Nine;
          else if (kevent.KeyCode == Keys.Decimal)
            key_to_press = GALMERIX_RemoteControl.EKey.Comma;
          else if (kevent.KeyCode == Keys.Back)
            key_to_press = GALMERIX_RemoteControl.EKey.Backspace;
          else if (kevent.KeyCode == Keys.Delete)
            key_to_press = GALMERIX_RemoteControl.EKey.Clear;
        }
        else if (kevent.Control && !kevent.Alt && !kevent.Shift)
        {
          // Pastes text by sending one key per byte. For example, "Ab" followed by a newline gives
          // bytes 65, 98 and 10: 65 and 98 are sent, then 10 is out of range and ends the paste.
          if (kevent.KeyCode == Keys.V && Clipboard.ContainsText())
          {
            byte[] bytes = _encoding.GetBytes(Clipboard.GetText());

            foreach (byte ch in bytes)
            {
              // The accepted bytes are 32 to 127 and 160 to 255. Control bytes 0 to 31 and 128 to
              // 159 are rejected.
              if ((ch >= 32 && ch <= 127) || (ch >= 128 + 32 && ch <= 255))
                (Parent as UI_TerminalKeyboard)._KeyDown((GALMERIX_RemoteControl.EKey)ch);
              else
                break; // Stop on first invalid character
            }
          }
          // Ctrl+Enter is the only way to send EKey.Enter from the keyboard, because plain Enter
          // is mapped to SoftRight.
          if (kevent.KeyCode == Keys.Return)
            key_to_press = GALMERIX_RemoteControl.EKey.Enter;
        }

        // The assignment is deliberate. A mapped key suppresses its KeyPress, so OnKeyPress does
        // not send it again as a character. An unmapped key, including Ctrl+V after pasting,
        // leaves the KeyPress in place.
        if (kevent.SuppressKeyPress = key_to_press.HasValue)
          (Parent as UI_TerminalKeyboard)._KeyDown(key_to_press.Value);
      }
      /// <summary>
      /// Any key release clears every highlight, whatever key was pressed.
      /// </summary>
      protected override void OnKeyUp(KeyEventArgs kevent)
      {
        // Disable ding-ding sound!
        kevent.SuppressKeyPress = true;

        (Parent as UI_TerminalKeyboard)._KeyUp();
      }
      protected override void OnKeyPress(KeyPressEventArgs e)
      {
        // Handles only keys that OnKeyDown left unsuppressed. For example, the top-row '5' gives
        // byte 53, which is cast to EKey and sent, while Ctrl combinations that yield characters
        // below 32 are dropped by the range check.
        byte[] bytes = _encoding.GetBytes(new char[] { e.KeyChar });
        // Only a character that converts to exactly one byte is sent.
        if (bytes.Length == 1)
        {
          byte ch = bytes[0];
          if ((ch >= 32 && ch <= 127) || (ch >= 128 + 32 && ch <= 255))
            (Parent as UI_TerminalKeyboard)._KeyDown((GALMERIX_RemoteControl.EKey)ch);
        }
      }
      /// <summary>
      /// Entering and leaving only change the hot look; the pressed state is left to IsPressed.
      /// </summary>
      protected override void OnMouseEnter(EventArgs e)
      {
        // Redraw focus
        _is_mouse_over = true;
        Invalidate();
      }
      protected override void OnMouseLeave(EventArgs e)
      {
        // Redraw focus
        _is_mouse_over = false;
        Invalidate();
      }
      /// <summary>
      /// Sends this button's own key whichever mouse button is used, and _KeyDown then highlights
      /// this button through the map.
      /// </summary>
      protected override void OnMouseDown(MouseEventArgs e)
      {
        (Parent as UI_TerminalKeyboard)._KeyDown(_key);
      }
      protected override void OnMouseUp(MouseEventArgs e)
      {
        // Restores the hover flag before _KeyUp clears the pressed state, so the repaint after
        // release draws the hot look.
        _is_mouse_over = true;
        (Parent as UI_TerminalKeyboard)._KeyUp();
      }

      /// <summary>
      /// Pressed takes priority over hot, and hot over normal. The font is created and disposed on
      /// every paint.
      /// </summary>
      protected override void OnPaint(PaintEventArgs pevent)
      {
        using (Font font = new Font("Arial",10,FontStyle.Bold))
          System.Windows.Forms.ButtonRenderer.DrawButton(
            pevent.Graphics,
            new Rectangle(0,0,Width,Height),
            _text,
            font,
            TextFormatFlags.HorizontalCenter|TextFormatFlags.TextBoxControl|TextFormatFlags.VerticalCenter,
            false,
            _is_pressed ? System.Windows.Forms.VisualStyles.PushButtonState.Pressed : _is_mouse_over ? System.Windows.Forms.VisualStyles.PushButtonState.Hot : System.Windows.Forms.VisualStyles.PushButtonState.Normal);
      }
    }
    #endregion
  }
}
