/*
 * A borderless, topmost splash window that is left out of the taskbar and shows a logo above a
 * thin progress image, both meeting near the middle of the screen.
 */
using System.Drawing;
using System.Windows.Forms;
using SetupTool.Properties;

namespace SetupTool
{
    public class SplashAndMainThreadForm : Form
    {
        private PictureBox picProgress;
        private PictureBox picLogo;
        private TableLayoutPanel tableLayoutPanel;

        public SplashAndMainThreadForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            picProgress = new PictureBox();
            picLogo = new PictureBox();
            tableLayoutPanel = new TableLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)picProgress).BeginInit();
            ((System.ComponentModel.ISupportInitialize)picLogo).BeginInit();
            tableLayoutPanel.SuspendLayout();
            SuspendLayout();
            // 
            // picProgress
            // 
            picProgress.Anchor = AnchorStyles.Top;
            picProgress.Image = Resources.progress;
            picProgress.Location = new Point(307, 391);
            picProgress.Margin = new Padding(5);
            picProgress.MaximumSize = new Size(411, 2);
            picProgress.MinimumSize = new Size(411, 2);
            picProgress.Name = "picProgress";
            picProgress.Size = new Size(411, 2);
            picProgress.TabIndex = 0;
            picProgress.TabStop = false;
            // 
            // picLogo
            // 
            picLogo.Anchor = AnchorStyles.Bottom;
            picLogo.Image = Resources.logo;
            picLogo.Location = new Point(303, 290);
            picLogo.Margin = new Padding(5);
            picLogo.Name = "picLogo";
            picLogo.Size = new Size(419, 91);
            picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            picLogo.TabIndex = 1;
            picLogo.TabStop = false;
            // 
            // tableLayoutPanel
            // 
            tableLayoutPanel.ColumnCount = 1;
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel.Controls.Add(picProgress, 0, 1);
            tableLayoutPanel.Controls.Add(picLogo, 0, 0);
            tableLayoutPanel.Dock = DockStyle.Fill;
            tableLayoutPanel.Location = new Point(0, 0);
            tableLayoutPanel.Margin = new Padding(4, 5, 4, 5);
            tableLayoutPanel.Name = "tableLayoutPanel";
            tableLayoutPanel.RowCount = 2;
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            tableLayoutPanel.Size = new Size(1026, 773);
            tableLayoutPanel.TabIndex = 4;
            // 
            // InvisibleForm
            // 
            ClientSize = new Size(1026, 773);
            Controls.Add(tableLayoutPanel);
            FormBorderStyle = FormBorderStyle.None;
            Name = "InvisibleForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ((System.ComponentModel.ISupportInitialize)picProgress).EndInit();
            ((System.ComponentModel.ISupportInitialize)picLogo).EndInit();
            tableLayoutPanel.ResumeLayout(false);
            TopMost = true;
            ResumeLayout(false);
        }
    }
}
