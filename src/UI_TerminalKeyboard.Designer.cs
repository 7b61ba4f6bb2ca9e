namespace BrineVex
{
  partial class UI_TerminalKeyboard
  {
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
      if (disposing && (components != null))
      {
        components.Dispose();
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
      this._btn_arrow_up = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_arrow_down = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_arrow_left = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_arrow_right = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_soft_left = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_7 = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_8 = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_9 = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_6 = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_5 = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_4 = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_3 = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_2 = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_1 = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_soft_right = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_0 = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_comma = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_enter = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_clear = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_backspace = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_page_up = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_page_down = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_home = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_end = new BrineVex.UI_TerminalKeyboard.CButton();
      this._btn_alt_tab = new BrineVex.UI_TerminalKeyboard.CButton();
      this.SuspendLayout();
      //
      // _btn_arrow_up
      //
      this._btn_arrow_up.IsPressed = false;
      this._btn_arrow_up.Location = new System.Drawing.Point(103, 3);
      this._btn_arrow_up.Name = "_btn_arrow_up";
      this._btn_arrow_up.Size = new System.Drawing.Size(50, 40);
      this._btn_arrow_up.TabIndex = 0;
      //
      // _btn_arrow_down
      //
      this._btn_arrow_down.IsPressed = false;
      this._btn_arrow_down.Location = new System.Drawing.Point(103, 43);
      this._btn_arrow_down.Name = "_btn_arrow_down";
      this._btn_arrow_down.Size = new System.Drawing.Size(50, 40);
      this._btn_arrow_down.TabIndex = 1;
      //
      // _btn_arrow_left
      //
      this._btn_arrow_left.IsPressed = false;
      this._btn_arrow_left.Location = new System.Drawing.Point(53, 43);
      this._btn_arrow_left.Name = "_btn_arrow_left";
      this._btn_arrow_left.Size = new System.Drawing.Size(50, 40);
      this._btn_arrow_left.TabIndex = 2;
      //
      // _btn_arrow_right
      //
      this._btn_arrow_right.IsPressed = false;
      this._btn_arrow_right.Location = new System.Drawing.Point(153, 43);
      this._btn_arrow_right.Name = "_btn_arrow_right";
      this._btn_arrow_right.Size = new System.Drawing.Size(50, 40);
      this._btn_arrow_right.TabIndex = 3;
      //
      // _btn_soft_left
      //
      this._btn_soft_left.IsPressed = false;
      this._btn_soft_left.Location = new System.Drawing.Point(3, 3);
      this._btn_soft_left.Name = "_btn_soft_left";
      this._btn_soft_left.Size = new System.Drawing.Size(100, 40);
      this._btn_soft_left.TabIndex = 4;
      //
      // _btn_7
      //
      this._btn_7.IsPressed = false;
      this._btn_7.Location = new System.Drawing.Point(28, 132);
      this._btn_7.Name = "_btn_7";
      this._btn_7.Size = new System.Drawing.Size(50, 40);
      this._btn_7.TabIndex = 5;
      //
      // _btn_8
      //
      this._btn_8.IsPressed = false;
      this._btn_8.Location = new System.Drawing.Point(78, 132);
      this._btn_8.Name = "_btn_8";
      this._btn_8.Size = new System.Drawing.Size(50, 40);
      this._btn_8.TabIndex = 6;
      //
      // _btn_9
      //
      this._btn_9.IsPressed = false;
      this._btn_9.Location = new System.Drawing.Point(128, 132);
      this._btn_9.Name = "_btn_9";
      this._btn_9.Size = new System.Drawing.Size(50, 40);
      this._btn_9.TabIndex = 7;
      //
      // _btn_6
      //
      this._btn_6.IsPressed = false;
      this._btn_6.Location = new System.Drawing.Point(128, 172);
      this._btn_6.Name = "_btn_6";
      this._btn_6.Size = new System.Drawing.Size(50, 40);
      this._btn_6.TabIndex = 10;
      //
      // _btn_5
      //
      this._btn_5.IsPressed = false;
      this._btn_5.Location = new System.Drawing.Point(78, 172);
      this._btn_5.Name = "_btn_5";
      this._btn_5.Size = new System.Drawing.Size(50, 40);
      this._btn_5.TabIndex = 9;
      //
      // _btn_4
      //
      this._btn_4.IsPressed = false;
      this._btn_4.Location = new System.Drawing.Point(28, 172);
      this._btn_4.Name = "_btn_4";
      this._btn_4.Size = new System.Drawing.Size(50, 40);
      this._btn_4.TabIndex = 8;
      //
      // _btn_3
      //
      this._btn_3.IsPressed = false;
      this._btn_3.Location = new System.Drawing.Point(128, 212);
      this._btn_3.Name = "_btn_3";
      this._btn_3.Size = new System.Drawing.Size(50, 40);
      this._btn_3.TabIndex = 13;
      //
      // _btn_2
      //
      this._btn_2.IsPressed = false;
      this._btn_2.Location = new System.Drawing.Point(78, 212);
      this._btn_2.Name = "_btn_2";
      this._btn_2.Size = new System.Drawing.Size(50, 40);
      this._btn_2.TabIndex = 12;
      //
      // _btn_1
      //
      this._btn_1.IsPressed = false;
      this._btn_1.Location = new System.Drawing.Point(28, 212);
      this._btn_1.Name = "_btn_1";
      this._btn_1.Size = new System.Drawing.Size(50, 40);
      this._btn_1.TabIndex = 11;
      //
      // _btn_soft_right
      //
      this._btn_soft_right.IsPressed = false;
      this._btn_soft_right.Location = new System.Drawing.Point(153, 3);
      this._btn_soft_right.Name = "_btn_soft_right";
      this._btn_soft_right.Size = new System.Drawing.Size(100, 40);
      this._btn_soft_right.TabIndex = 14;
      //
      // _btn_0
      //
      this._btn_0.IsPressed = false;
      this._btn_0.Location = new System.Drawing.Point(28, 252);
      this._btn_0.Name = "_btn_0";
      this._btn_0.Size = new System.Drawing.Size(100, 40);
      this._btn_0.TabIndex = 15;
      //
      // _btn_comma
      //
      this._btn_comma.IsPressed = false;
      this._btn_comma.Location = new System.Drawing.Point(128, 252);
      this._btn_comma.Name = "_btn_comma";
      this._btn_comma.Size = new System.Drawing.Size(50, 40);
      this._btn_comma.TabIndex = 16;
      //
      // _btn_enter
      //
      this._btn_enter.IsPressed = false;
      this._btn_enter.Location = new System.Drawing.Point(178, 212);
      this._btn_enter.Name = "_btn_enter";
      this._btn_enter.Size = new System.Drawing.Size(50, 80);
      this._btn_enter.TabIndex = 17;
      //
      // _btn_clear
      //
      this._btn_clear.IsPressed = false;
      this._btn_clear.Location = new System.Drawing.Point(178, 172);
      this._btn_clear.Name = "_btn_clear";
      this._btn_clear.Size = new System.Drawing.Size(50, 40);
      this._btn_clear.TabIndex = 18;
      //
      // _btn_backspace
      //
      this._btn_backspace.IsPressed = false;
      this._btn_backspace.Location = new System.Drawing.Point(178, 132);
      this._btn_backspace.Name = "_btn_backspace";
      this._btn_backspace.Size = new System.Drawing.Size(50, 40);
      this._btn_backspace.TabIndex = 19;
      //
      // _btn_page_up
      //
      this._btn_page_up.IsPressed = false;
      this._btn_page_up.Location = new System.Drawing.Point(203, 43);
      this._btn_page_up.Name = "_btn_page_up";
      this._btn_page_up.Size = new System.Drawing.Size(50, 40);
      this._btn_page_up.TabIndex = 21;
      //
      // _btn_page_down
      //
      this._btn_page_down.IsPressed = false;
      this._btn_page_down.Location = new System.Drawing.Point(203, 83);
      this._btn_page_down.Name = "_btn_page_down";
      this._btn_page_down.Size = new System.Drawing.Size(50, 40);
      this._btn_page_down.TabIndex = 20;
      //
      // _btn_home
      //
      this._btn_home.IsPressed = false;
      this._btn_home.Location = new System.Drawing.Point(3, 43);
      this._btn_home.Name = "_btn_home";
      this._btn_home.Size = new System.Drawing.Size(50, 40);
      this._btn_home.TabIndex = 23;
      //
      // _btn_end
      //
      this._btn_end.IsPressed = false;
      this._btn_end.Location = new System.Drawing.Point(3, 83);
      this._btn_end.Name = "_btn_end";
      this._btn_end.Size = new System.Drawing.Size(50, 40);
      this._btn_end.TabIndex = 22;
      //
      // _btn_alt_tab
      //
      this._btn_alt_tab.IsPressed = false;
      this._btn_alt_tab.Location = new System.Drawing.Point(78, 83);
      this._btn_alt_tab.Name = "_btn_alt_tab";
      this._btn_alt_tab.Size = new System.Drawing.Size(100, 40);
      this._btn_alt_tab.TabIndex = 24;
      //
      // UI_TerminalKeyboard
      //
      this.Controls.Add(this._btn_alt_tab);
      this.Controls.Add(this._btn_home);
      this.Controls.Add(this._btn_end);
      this.Controls.Add(this._btn_page_up);
      this.Controls.Add(this._btn_page_down);
      this.Controls.Add(this._btn_backspace);
      this.Controls.Add(this._btn_clear);
      this.Controls.Add(this._btn_enter);
      this.Controls.Add(this._btn_comma);
      this.Controls.Add(this._btn_0);
      this.Controls.Add(this._btn_soft_right);
      this.Controls.Add(this._btn_3);
      this.Controls.Add(this._btn_2);
      this.Controls.Add(this._btn_1);
      this.Controls.Add(this._btn_6);
      this.Controls.Add(this._btn_5);
      this.Controls.Add(this._btn_4);
      this.Controls.Add(this._btn_9);
      this.Controls.Add(this._btn_8);
      this.Controls.Add(this._btn_7);
      this.Controls.Add(this._btn_soft_left);
      this.Controls.Add(this._btn_arrow_right);
      this.Controls.Add(this._btn_arrow_left);
      this.Controls.Add(this._btn_arrow_down);
      this.Controls.Add(this._btn_arrow_up);
      this.Name = "UI_TerminalKeyboard";
      this.Size = new System.Drawing.Size(256, 295);
      this.ResumeLayout(false);
    }

    #endregion

    private UI_TerminalKeyboard.CButton _btn_arrow_up;
    private UI_TerminalKeyboard.CButton _btn_arrow_down;
    private UI_TerminalKeyboard.CButton _btn_arrow_left;
    private UI_TerminalKeyboard.CButton _btn_arrow_right;
    private UI_TerminalKeyboard.CButton _btn_soft_left;
    private UI_TerminalKeyboard.CButton _btn_7;
    private UI_TerminalKeyboard.CButton _btn_8;
    private UI_TerminalKeyboard.CButton _btn_9;
    private UI_TerminalKeyboard.CButton _btn_6;
    private UI_TerminalKeyboard.CButton _btn_5;
    private UI_TerminalKeyboard.CButton _btn_4;
    private UI_TerminalKeyboard.CButton _btn_3;
    private UI_TerminalKeyboard.CButton _btn_2;
    private UI_TerminalKeyboard.CButton _btn_1;
    private UI_TerminalKeyboard.CButton _btn_soft_right;
    private UI_TerminalKeyboard.CButton _btn_0;
    private UI_TerminalKeyboard.CButton _btn_comma;
    private UI_TerminalKeyboard.CButton _btn_enter;
    private UI_TerminalKeyboard.CButton _btn_clear;
    private UI_TerminalKeyboard.CButton _btn_backspace;
    private UI_TerminalKeyboard.CButton _btn_page_up;
    private UI_TerminalKeyboard.CButton _btn_page_down;
    private UI_TerminalKeyboard.CButton _btn_home;
    private UI_TerminalKeyboard.CButton _btn_end;
    private UI_TerminalKeyboard.CButton _btn_alt_tab;
  }
}
