using AxSaxComm8;

namespace calravia.DrariVel
{
    partial class AxSaxForm
    {
        /// <summary>
        /// Variabile di progettazione necessaria.
        /// </summary>
        private System.ComponentModel.IContainer components;

        public AxSaxComm8.AxSaxComm axSaxComm;

        /// <summary>
        /// Pulizia delle risorse in uso.
        /// </summary>
        /// <param name="disposing">ha valore true se le risorse gestite devono essere eliminate, false in caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Codice generato da Progettazione Windows Form

        /// <summary>
        /// Metodo necessario per il supporto della finestra di progettazione. Non modificare
        /// il contenuto del metodo con l'editor di codice.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AxSaxForm));
            this.axSaxComm = new AxSaxComm8.AxSaxComm();
            ((System.ComponentModel.ISupportInitialize)(this.axSaxComm)).BeginInit();
            this.SuspendLayout();
            // 
            // axSaxComm
            // 
            this.axSaxComm.Location = new System.Drawing.Point(10, 12);
            this.axSaxComm.Name = "axSaxComm";
            this.axSaxComm.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axSaxComm.OcxState")));
            this.axSaxComm.Size = new System.Drawing.Size(470, 218);
            this.axSaxComm.TabIndex = 15;
            // 
            // AxSaxForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(492, 242);
            this.Controls.Add(this.axSaxComm);
            this.Name = "AxSaxForm";
            this.Text = "AxSaxForm";
            ((System.ComponentModel.ISupportInitialize)(this.axSaxComm)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
