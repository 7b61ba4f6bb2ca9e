/*
 * Shows one file operation's progress as a path label above a bar and a percentage label. Callers
 * drive it only through SetInfo. SetInfo reads formatting prefixes from the path, switches the bar
 * between marquee and continuous styles, and hides the path and bar when given a null path.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrineVex
{
	public partial class UI_FileExplorerProgress : UserControl
	{
		public class InfoProgressBar : ProgressBar
		{
			public int ValueNew
			{
				get
				{
					return this.Value;
				}
				set
				{
					// Setting a value one above the target and then the target makes the bar show
					// it at once. At Maximum there is no room above, so the setter steps down one
					// and back up.
					if (value < this.Maximum)
					{
						this.Value = value + 1;
						this.Value = value;
						return;
					}
					this.Value = this.Maximum;
					this.Value = this.Maximum - 1;
					this.Value = this.Maximum;
				}
			}
		}

		public UI_FileExplorerProgress()
		{
			this.InitializeComponent();
		}

		public void ApplyLocalization()
		{ }

		public void SetInfo(string path, float progress)
		{
			if (path != null)
			{
				// '!r' is tested before '!e', so a path can carry both as '!r!e'. In the order
				// '!e!r', the '!r' stays in the shown text.
				if (path.StartsWith("!r"))
				{
					path = path.Substring(2);
					if (this._lab_path.Font.Style != FontStyle.Regular)
						this._lab_path.Font = new Font(this.Font, FontStyle.Regular);
				}
				else
				{
					if (this._lab_path.Font.Style != FontStyle.Bold)
						this._lab_path.Font = new Font(this.Font, FontStyle.Bold);
				}
				if (path.StartsWith("!e"))
				{
					path = path.Substring(2);
					this._lab_path.ForeColor = Color.Red;
				}
				else
				{
					this._lab_path.ForeColor = SystemColors.ControlText;
				}
				this._lab_path.Text = path;
				if (float.IsNaN(progress))
				{
					this._pb_progress.Style = ProgressBarStyle.Marquee;
					this._lab_percentage.Text = null;
				}
				else
				{
					this._pb_progress.Style = ProgressBarStyle.Continuous;
					if (progress < 0f)
						progress = 0f;
					else if (progress > 1f)
						progress = 1f;
					// Maximum is 1000, so a progress of 0.4567 becomes 456, and the label then
					// shows 456 * 100 / 1000 = 45 %.
					int iprogress = (int)(progress * this._pb_progress.Maximum);
					this._pb_progress.ValueNew = iprogress;
					this._lab_percentage.Text = string.Format("{0} %", this._pb_progress.ValueNew * 100 / this._pb_progress.Maximum);
				}
			}
			// A null path only hides the path label and the bar. Text, styles and the percentage
			// set by earlier calls stay as they were.
			this._lab_path.Visible = this._pb_progress.Visible = (path != null);
		}

		public class PathLabel : Label
		{
			/// <summary>
			/// Paints over the base label with its own background colour, then draws the text
			/// centred with path ellipsis so that a long path is shortened in the middle.
			/// </summary>
			protected override void OnPaint(PaintEventArgs e)
			{
				base.OnPaint(e);
				using (SolidBrush brush = new SolidBrush(this.BackColor))
					e.Graphics.FillRectangle(brush, this.ClientRectangle);
				TextRenderer.DrawText(e.Graphics, this.Text, this.Font, this.ClientRectangle, this.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.PathEllipsis);
			}
		}
	}
}
