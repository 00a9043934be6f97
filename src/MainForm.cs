/*
 * Builds a small window whose button asks for a source GEDCOM file and then a destination path,
 * passes both paths to convert.Conv and shows the status text it returns. The two dialogs run in
 * that order, and cancelling either one returns before anything is converted.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace GedcomCodepageFixer
{
    class MainForm : Form
    {
        private Button btnConvert;
        private TextBox txtStatus;

        public MainForm()
        {
            Text = "GEDCOM codepage fixer";
            ClientSize = new Size(520, 300);

            btnConvert = new Button();
            btnConvert.Text = "GEDCOM-bestand converteren...";
            btnConvert.SetBounds(12, 12, 240, 30);
            btnConvert.Click += new EventHandler(btnConvert_Click);

            txtStatus = new TextBox();
            txtStatus.Multiline = true;
            txtStatus.ReadOnly = true;
            txtStatus.ScrollBars = ScrollBars.Vertical;
            txtStatus.SetBounds(12, 54, 496, 234);
            // Anchoring all four sides lets the status box grow with the window while the button
            // stays at the top left.
            txtStatus.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            Controls.Add(btnConvert);
            Controls.Add(txtStatus);
        }

        private void btnConvert_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Kies het GEDCOM-bestand dat geconverteerd moet worden";
            ofd.Filter = "GEDCOM-bestanden (*.ged)|*.ged|Alle bestanden (*.*)|*.*";
            if (ofd.ShowDialog(this) != DialogResult.OK) return;

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Title = "Kies waar het UTF-8 bestand opgeslagen moet worden";
            // Reuses the open dialog's filter so the save dialog offers the same .ged and
            // all-files choices.
            sfd.Filter = ofd.Filter;
            if (sfd.ShowDialog(this) != DialogResult.OK) return;

            string status = convert.Conv(ofd.FileName, sfd.FileName);
            // The status separates lines with bare newline characters, and a multiline TextBox
            // only breaks on the platform newline, so they are swapped before display.
            txtStatus.Text = status.Replace("\n", Environment.NewLine);
        }
    }
}
