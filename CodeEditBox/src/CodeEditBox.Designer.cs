namespace CodeEditBox
{
    partial class CodeEditBox
    {
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.HScroll = new System.Windows.Forms.HScrollBar();
            this.VScroll = new System.Windows.Forms.VScrollBar();
            this.View = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.View)).BeginInit();
            this.SuspendLayout();
            // 
            // HScroll
            // 
            this.HScroll.LargeChange = 1;
            this.HScroll.Location = new System.Drawing.Point(1, 193);
            this.HScroll.Maximum = 999;
            this.HScroll.Name = "HScroll";
            this.HScroll.Size = new System.Drawing.Size(194, 20);
            this.HScroll.TabIndex = 0;
            this.HScroll.ValueChanged += new System.EventHandler(this.HScroll_ValueChanged);
            this.HScroll.KeyDown += new System.Windows.Forms.KeyEventHandler(this.HScroll_KeyDown);
            this.HScroll.KeyUp += new System.Windows.Forms.KeyEventHandler(this.HScroll_KeyUp);
            // 
            // VScroll
            // 
            this.VScroll.LargeChange = 1;
            this.VScroll.Location = new System.Drawing.Point(194, 0);
            this.VScroll.Name = "VScroll";
            this.VScroll.Size = new System.Drawing.Size(20, 195);
            this.VScroll.TabIndex = 1;
            this.VScroll.ValueChanged += new System.EventHandler(this.VScroll_ValueChanged);
            this.VScroll.KeyDown += new System.Windows.Forms.KeyEventHandler(this.VScroll_KeyDown);
            this.VScroll.KeyUp += new System.Windows.Forms.KeyEventHandler(this.VScroll_KeyUp);
            // 
            // View
            // 
            this.View.BackColor = System.Drawing.Color.White;
            this.View.Location = new System.Drawing.Point(0, 0);
            this.View.Margin = new System.Windows.Forms.Padding(0);
            this.View.Name = "View";
            this.View.Size = new System.Drawing.Size(194, 195);
            this.View.TabIndex = 2;
            this.View.TabStop = false;
            this.View.Paint += new System.Windows.Forms.PaintEventHandler(this.View_Paint);
            this.View.MouseClick += new System.Windows.Forms.MouseEventHandler(this.View_MouseClick);
            // 
            // CodeEditBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.VScroll);
            this.Controls.Add(this.HScroll);
            this.Controls.Add(this.View);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "CodeEditBox";
            this.Size = new System.Drawing.Size(225, 225);
            this.Load += new System.EventHandler(this.CodeEditBox_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.CodeEditBox_KeyDown);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.CodeEditBox_KeyPress);
            this.Resize += new System.EventHandler(this.CodeEditBox_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.View)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.HScrollBar HScroll;
        private System.Windows.Forms.VScrollBar VScroll;
        private System.Windows.Forms.PictureBox View;
    }
}
