namespace BrineVex
{
	partial class UI_FileExplorerProgress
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
			this._lab_path = new UI_FileExplorerProgress.PathLabel();
			this._pb_progress = new UI_FileExplorerProgress.InfoProgressBar();
			this._lab_percentage = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// _lab_path
			// 
			this._lab_path.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this._lab_path.Location = new System.Drawing.Point(3, 3);
			this._lab_path.Name = "_lab_path";
			this._lab_path.Size = new System.Drawing.Size(194, 17);
			this._lab_path.TabIndex = 0;
			this._lab_path.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// _pb_progress
			// 
			this._pb_progress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this._pb_progress.Location = new System.Drawing.Point(3, 21);
			this._pb_progress.MarqueeAnimationSpeed = 50;
			this._pb_progress.Maximum = 1000;
			this._pb_progress.Name = "_pb_progress";
			this._pb_progress.Size = new System.Drawing.Size(157, 17);
			this._pb_progress.TabIndex = 1;
			this._pb_progress.Text = "0%";
			this._pb_progress.ValueNew = 0;
			// 
			// _lab_percentage
			// 
			this._lab_percentage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this._lab_percentage.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this._lab_percentage.Location = new System.Drawing.Point(162, 21);
			this._lab_percentage.Name = "_lab_percentage";
			this._lab_percentage.Size = new System.Drawing.Size(35, 17);
			this._lab_percentage.TabIndex = 2;
			this._lab_percentage.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// UI_FileExplorerProgress
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this._lab_percentage);
			this.Controls.Add(this._pb_progress);
			this.Controls.Add(this._lab_path);
			this.MinimumSize = new System.Drawing.Size(200, 0);
			this.Name = "UI_FileExplorerProgress";
			this.Size = new System.Drawing.Size(200, 41);
			this.ResumeLayout(false);

		}

		#endregion

		private PathLabel _lab_path;
		private InfoProgressBar _pb_progress;
		private System.Windows.Forms.Label _lab_percentage;
	}
}
