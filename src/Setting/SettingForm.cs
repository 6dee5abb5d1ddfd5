/*
 * A Windows Forms dialog that edits the plugin's stored user settings: font, text width factor,
 * drawing scale, and which parts of the room tag and room table are shown. The constructor builds
 * the controls, fills the font list from the installed font families and replaces the designer
 * captions with localized strings. The Load handler binds the combo boxes to their lists and
 * selects the entries that match the values in Settings.Default. Save writes every control's value
 * back and persists it; Cancel closes without writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using acad_mivovo.Localizations;
using acad_mivovo.Properties;

namespace acad_mivovo.Setting
{
	public class SettingForm : Form
	{
		/// <summary>
		/// Installed font family names. The constructor fills this list and SettingForm_Load binds
		/// it, so it must not be null by then.
		/// </summary>
		private List<string> fonts;

		public SettingForm()
		{
			InitializeComponent();
			// Must run before the Load event, because SettingForm_Load binds the fonts list.
			LoadFonts();

			gbCommon.Text = Strings.Generic;
			lblFont.Text = Strings.Font;
			lblWidthFactor.Text = Strings.WidthFactor;
			gbRoom.Text = Strings.Room2;
			lblScale.Text = Strings.Scale;
			gbRoomTag.Text = Strings.BtnRoom;
			gbRoomTable.Text = Strings.BtnRoomTable;
			chbRoomName.Text = Strings.VisibleRoomName;
			chbRoomArea.Text = Strings.VisibleRoomArea;
			chbFloor.Text = Strings.VisibleFloorCol;
			chbWall.Text = Strings.VisibleWallCol;
			chbCeiling.Text = Strings.VisibleCeilingCol;
			chbNote.Text = Strings.VisibleNoteCol;

			btnSave.Text = Strings.BtnSave;
			btnCancel.Text = Strings.BtnCancel;
		}

		private void SettingForm_Load(object sender, EventArgs e)
		{
			Properties.Settings settings = Properties.Settings.Default;

			Icon = Resources.settings;
			Text = "SolveRia Tools | " + Localizations.Strings.Settings;
			cbbFonts.DataSource = fonts;
			// If the stored font is not installed, the lookup returns null and the combo box keeps
			// its current selection.
			cbbFonts.SelectedItem = fonts.Where(x => x == settings.Font).FirstOrDefault() ?? cbbFonts.SelectedItem;

			var scales = new string[] { "1:50", "1:100" };
			cbbScale.DataSource = scales;
			// This is a substring match: a stored 100 formats as "100" and matches "1:100"; 50
			// matches only "1:50". Any other value selects null.
			cbbScale.SelectedItem = scales.Where(x => x.Contains(settings.Scale.ToString())).FirstOrDefault();

			double[] widthFactors = new double[] { 1, 0.9, 0.8, 0.7, 0.6 };
			cbbWidthFactor.DataSource = widthFactors;
			// This is an exact double comparison; if the stored value is not in the list, the
			// lookup yields 0.
			cbbWidthFactor.SelectedItem = widthFactors.Where(x => x == settings.WidthFactor).FirstOrDefault();

			chbRoomName.Checked = settings.RName;
			chbRoomArea.Checked = settings.RArea;
			chbFloor.Checked = settings.RFloor;
			chbWall.Checked = settings.RWall;
			chbCeiling.Checked = settings.RCeiling;
			chbNote.Checked = settings.RNote;
		}

		private void LoadFonts()
		{
			fonts = new List<string>();
			// The collection is disposed once the names have been copied into the list.
			using (System.Drawing.Text.InstalledFontCollection ifc = new System.Drawing.Text.InstalledFontCollection())
			{
				var families = ifc.Families;
				for (int i = 0; i < families.Length; i++)
				{
					fonts.Add(families[i].Name);
				}
			}
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void btnSave_Click(object sender, EventArgs e)
		{
			Properties.Settings settings = Properties.Settings.Default;
			try
			{
				settings.Font = (string)cbbFonts.SelectedItem;
				settings.WidthFactor = Convert.ToDouble(cbbWidthFactor.SelectedItem, CultureInfo.InvariantCulture.NumberFormat);
				// The "1:" prefix is stripped, so "1:50" becomes 50.0. Unlike the width factor,
				// this conversion uses the current culture.
				settings.Scale = Convert.ToDouble(((string)cbbScale.SelectedItem).Replace("1:", string.Empty));
				settings.RName = chbRoomName.Checked;
				settings.RArea = chbRoomArea.Checked;
				settings.RFloor = chbFloor.Checked;
				settings.RWall = chbWall.Checked;
				settings.RCeiling = chbCeiling.Checked;
				settings.RNote = chbNote.Checked;
				// If anything in this block throws, an error box is shown and the form stays open.
				settings.Save();
				MessageBox.Show(Strings.MsgSettingSaved, Localizations.Strings.Info, MessageBoxButtons.OK, MessageBoxIcon.Information);
				Close();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Localizations.Strings.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		#region Designer
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.GroupBox gbCommon;
		private System.Windows.Forms.GroupBox gbRoom;
		private System.Windows.Forms.ComboBox cbbFonts;
		private System.Windows.Forms.Label lblFont;
		private System.Windows.Forms.GroupBox gbRoomTag;
		private System.Windows.Forms.CheckBox chbRoomArea;
		private System.Windows.Forms.CheckBox chbRoomName;
		private System.Windows.Forms.ComboBox cbbScale;
		private System.Windows.Forms.Label lblScale;
		private System.Windows.Forms.GroupBox gbRoomTable;
		private System.Windows.Forms.CheckBox chbNote;
		private System.Windows.Forms.CheckBox chbCeiling;
		private System.Windows.Forms.CheckBox chbWall;
		private System.Windows.Forms.CheckBox chbFloor;
		private System.Windows.Forms.Button btnSave;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Label lblWidthFactor;
		private System.Windows.Forms.ComboBox cbbWidthFactor;

		/// <summary>
		///  Clean up any resources being used.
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

		/// <summary>
		/// The captions set here are overwritten by the constructor with the localized strings.
		/// </summary>
		private void InitializeComponent()
		{
			this.gbCommon = new System.Windows.Forms.GroupBox();
			this.lblWidthFactor = new System.Windows.Forms.Label();
			this.cbbWidthFactor = new System.Windows.Forms.ComboBox();
			this.lblFont = new System.Windows.Forms.Label();
			this.cbbFonts = new System.Windows.Forms.ComboBox();
			this.gbRoom = new System.Windows.Forms.GroupBox();
			this.gbRoomTable = new System.Windows.Forms.GroupBox();
			this.chbNote = new System.Windows.Forms.CheckBox();
			this.chbCeiling = new System.Windows.Forms.CheckBox();
			this.chbWall = new System.Windows.Forms.CheckBox();
			this.chbFloor = new System.Windows.Forms.CheckBox();
			this.gbRoomTag = new System.Windows.Forms.GroupBox();
			this.chbRoomArea = new System.Windows.Forms.CheckBox();
			this.chbRoomName = new System.Windows.Forms.CheckBox();
			this.cbbScale = new System.Windows.Forms.ComboBox();
			this.lblScale = new System.Windows.Forms.Label();
			this.btnSave = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.gbCommon.SuspendLayout();
			this.gbRoom.SuspendLayout();
			this.gbRoomTable.SuspendLayout();
			this.gbRoomTag.SuspendLayout();
			this.SuspendLayout();
			// 
			// gbCommon
			// 
			this.gbCommon.Controls.Add(this.lblWidthFactor);
			this.gbCommon.Controls.Add(this.cbbWidthFactor);
			this.gbCommon.Controls.Add(this.lblFont);
			this.gbCommon.Controls.Add(this.cbbFonts);
			this.gbCommon.Location = new System.Drawing.Point(12, 12);
			this.gbCommon.Name = "gbCommon";
			this.gbCommon.Size = new System.Drawing.Size(234, 102);
			this.gbCommon.TabIndex = 0;
			this.gbCommon.TabStop = false;
			this.gbCommon.Text = "Obecné";
			// 
			// lblWidthFactor
			// 
			this.lblWidthFactor.AutoSize = true;
			this.lblWidthFactor.Location = new System.Drawing.Point(18, 63);
			this.lblWidthFactor.Name = "lblWidthFactor";
			this.lblWidthFactor.Size = new System.Drawing.Size(64, 13);
			this.lblWidthFactor.TabIndex = 3;
			this.lblWidthFactor.Text = "Faktor šířky";
			// 
			// cbbWidthFactor
			// 
			this.cbbWidthFactor.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbbWidthFactor.FormattingEnabled = true;
			this.cbbWidthFactor.Location = new System.Drawing.Point(106, 60);
			this.cbbWidthFactor.Name = "cbbWidthFactor";
			this.cbbWidthFactor.Size = new System.Drawing.Size(108, 21);
			this.cbbWidthFactor.TabIndex = 2;
			// 
			// lblFont
			// 
			this.lblFont.AutoSize = true;
			this.lblFont.Location = new System.Drawing.Point(18, 28);
			this.lblFont.Name = "lblFont";
			this.lblFont.Size = new System.Drawing.Size(37, 13);
			this.lblFont.TabIndex = 1;
			this.lblFont.Text = "Písmo";
			// 
			// cbbFonts
			// 
			this.cbbFonts.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbbFonts.FormattingEnabled = true;
			this.cbbFonts.Location = new System.Drawing.Point(69, 25);
			this.cbbFonts.Name = "cbbFonts";
			this.cbbFonts.Size = new System.Drawing.Size(145, 21);
			this.cbbFonts.TabIndex = 0;
			// 
			// gbRoom
			// 
			this.gbRoom.Controls.Add(this.gbRoomTable);
			this.gbRoom.Controls.Add(this.gbRoomTag);
			this.gbRoom.Controls.Add(this.cbbScale);
			this.gbRoom.Controls.Add(this.lblScale);
			this.gbRoom.Location = new System.Drawing.Point(12, 120);
			this.gbRoom.Name = "gbRoom";
			this.gbRoom.Size = new System.Drawing.Size(234, 286);
			this.gbRoom.TabIndex = 1;
			this.gbRoom.TabStop = false;
			this.gbRoom.Text = "Místnost";
			// 
			// gbRoomTable
			// 
			this.gbRoomTable.Controls.Add(this.chbNote);
			this.gbRoomTable.Controls.Add(this.chbCeiling);
			this.gbRoomTable.Controls.Add(this.chbWall);
			this.gbRoomTable.Controls.Add(this.chbFloor);
			this.gbRoomTable.Location = new System.Drawing.Point(21, 142);
			this.gbRoomTable.Name = "gbRoomTable";
			this.gbRoomTable.Size = new System.Drawing.Size(193, 125);
			this.gbRoomTable.TabIndex = 3;
			this.gbRoomTable.TabStop = false;
			this.gbRoomTable.Text = "Tabulka místnosti";
			// 
			// chbNote
			// 
			this.chbNote.AutoSize = true;
			this.chbNote.Checked = true;
			this.chbNote.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chbNote.Location = new System.Drawing.Point(17, 95);
			this.chbNote.Name = "chbNote";
			this.chbNote.Size = new System.Drawing.Size(156, 17);
			this.chbNote.TabIndex = 3;
			this.chbNote.Text = "Zobrazit sloupec poznámek";
			this.chbNote.UseVisualStyleBackColor = true;
			// 
			// chbCeiling
			// 
			this.chbCeiling.AutoSize = true;
			this.chbCeiling.Checked = true;
			this.chbCeiling.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chbCeiling.Location = new System.Drawing.Point(17, 72);
			this.chbCeiling.Name = "chbCeiling";
			this.chbCeiling.Size = new System.Drawing.Size(136, 17);
			this.chbCeiling.TabIndex = 2;
			this.chbCeiling.Text = "Zobrazit sloupec stropů";
			this.chbCeiling.UseVisualStyleBackColor = true;
			// 
			// chbWall
			// 
			this.chbWall.AutoSize = true;
			this.chbWall.Checked = true;
			this.chbWall.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chbWall.Location = new System.Drawing.Point(17, 49);
			this.chbWall.Name = "chbWall";
			this.chbWall.Size = new System.Drawing.Size(127, 17);
			this.chbWall.TabIndex = 1;
			this.chbWall.Text = "Zobrazit sloupec stěn";
			this.chbWall.UseVisualStyleBackColor = true;
			// 
			// chbFloor
			// 
			this.chbFloor.AutoSize = true;
			this.chbFloor.Checked = true;
			this.chbFloor.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chbFloor.Location = new System.Drawing.Point(17, 26);
			this.chbFloor.Name = "chbFloor";
			this.chbFloor.Size = new System.Drawing.Size(139, 17);
			this.chbFloor.TabIndex = 0;
			this.chbFloor.Text = "Zobrazit sloupec podlah";
			this.chbFloor.UseVisualStyleBackColor = true;
			// 
			// gbRoomTag
			// 
			this.gbRoomTag.Controls.Add(this.chbRoomArea);
			this.gbRoomTag.Controls.Add(this.chbRoomName);
			this.gbRoomTag.Location = new System.Drawing.Point(21, 60);
			this.gbRoomTag.Name = "gbRoomTag";
			this.gbRoomTag.Size = new System.Drawing.Size(193, 76);
			this.gbRoomTag.TabIndex = 2;
			this.gbRoomTag.TabStop = false;
			this.gbRoomTag.Text = "Popiska místnosti";
			// 
			// chbRoomArea
			// 
			this.chbRoomArea.AutoSize = true;
			this.chbRoomArea.Checked = true;
			this.chbRoomArea.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chbRoomArea.Location = new System.Drawing.Point(17, 48);
			this.chbRoomArea.Name = "chbRoomArea";
			this.chbRoomArea.Size = new System.Drawing.Size(144, 17);
			this.chbRoomArea.TabIndex = 1;
			this.chbRoomArea.Text = "Zobrazit plochu místnosti";
			this.chbRoomArea.UseVisualStyleBackColor = true;
			// 
			// chbRoomName
			// 
			this.chbRoomName.AutoSize = true;
			this.chbRoomName.Checked = true;
			this.chbRoomName.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chbRoomName.Location = new System.Drawing.Point(17, 25);
			this.chbRoomName.Name = "chbRoomName";
			this.chbRoomName.Size = new System.Drawing.Size(141, 17);
			this.chbRoomName.TabIndex = 0;
			this.chbRoomName.Text = "Zobrazit název místnosti";
			this.chbRoomName.UseVisualStyleBackColor = true;
			// 
			// cbbScale
			// 
			this.cbbScale.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbbScale.FormattingEnabled = true;
			this.cbbScale.Location = new System.Drawing.Point(89, 25);
			this.cbbScale.Name = "cbbScale";
			this.cbbScale.Size = new System.Drawing.Size(125, 21);
			this.cbbScale.TabIndex = 1;
			// 
			// lblScale
			// 
			this.lblScale.AutoSize = true;
			this.lblScale.Location = new System.Drawing.Point(18, 28);
			this.lblScale.Name = "lblScale";
			this.lblScale.Size = new System.Drawing.Size(45, 13);
			this.lblScale.TabIndex = 0;
			this.lblScale.Text = "Meřítko";
			// 
			// btnSave
			// 
			this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnSave.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.btnSave.Location = new System.Drawing.Point(52, 421);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new System.Drawing.Size(86, 34);
			this.btnSave.TabIndex = 2;
			this.btnSave.Text = "Uložit";
			this.btnSave.UseVisualStyleBackColor = true;
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.Location = new System.Drawing.Point(151, 421);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(95, 34);
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Zrušit";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// SettingForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(259, 475);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnSave);
			this.Controls.Add(this.gbRoom);
			this.Controls.Add(this.gbCommon);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SettingForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Load += new System.EventHandler(this.SettingForm_Load);
			this.gbCommon.ResumeLayout(false);
			this.gbCommon.PerformLayout();
			this.gbRoom.ResumeLayout(false);
			this.gbRoom.PerformLayout();
			this.gbRoomTable.ResumeLayout(false);
			this.gbRoomTable.PerformLayout();
			this.gbRoomTag.ResumeLayout(false);
			this.gbRoomTag.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion
	}
}
