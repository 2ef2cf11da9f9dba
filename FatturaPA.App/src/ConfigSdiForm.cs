/*
 * Edits the SMTP settings and the PEC destination address that PecRouting resolves for the current
 * user. InitializeComponent creates the input controls and wires Load, Save and the SSL/STARTTLS
 * handlers. InitializeCustom then discards that fixed layout and places the same controls in a
 * table with the test-mode, address and evidence controls, so it must run second. On Load the
 * fields are filled and Resolve shows the resolved address and its latest confirmation. Save
 * rereads the stored config, applies the fields, remembers a hand-typed address and writes the
 * result.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using FatturaPA.Core;
namespace FatturaPA.App
{
    public class ConfigSdiForm : Form
    {
        /// <summary>
        /// True while Resolve writes the address field, so the TextChanged handler does not count
        /// that write as a user edit.
        /// </summary>
        bool _loading;
        /// <summary>
        /// Set only by user typing in the address field; Resolve clears it, so a typed address is
        /// dropped whenever user, recipient or test mode changes.
        /// </summary>
        bool manual;
        readonly SdiConfig _config;
        readonly PecRouting _routes;
        System.ComponentModel.IContainer components;
        TextBox hostBox, userBox, passBox, recipientBox;
        NumericUpDown portBox;
        Button saveButton;
        CheckBox sslBox, tlsBox, testBox = new CheckBox { Name = "sdiTest", Text = "Prova gratuita: pagamenti sulla PEC mittente", AutoSize = true };
        TextBox addressField = new TextBox { Name = "sdiAddress" };
        Button evidenceButton = new Button { Text = "Apri prova SdI", AutoSize = true };
        string evidencePath = string.Empty;
        Label routerHelp = new Label { Dock = DockStyle.Fill };
        /// <summary>
        /// After Load this is the loaded config object itself, so Resolve's writes to User and From
        /// land in it.
        /// </summary>
        SdiConfig _edit = new SdiConfig();
        /// <summary>
        /// A null config makes LoadSettings read the stored one through SdiConfigManager.
        /// </summary>
        public ConfigSdiForm() : this(null, PecRouting.Default)
        {
        }
        public ConfigSdiForm(SdiConfig config, PecRouting routes)
        {
            _config = config;
            _routes = routes;
            InitializeComponent();
            InitializeCustom();
        }
        public ConfigSdiForm(object _) : this()
        {

        }
        void InitializeCustom()
        {
            SuspendLayout();
            // Removes the fixed-position controls and labels from InitializeComponent; the same
            // inputs are re-added into the grid below.
            Controls.Clear();
            Font = new Font("Segoe UI", 10);
            ClientSize = new Size(710, 575);
            MinimumSize = Size;
            Text = "Configurazione PEC SdI";
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 2, RowCount = 10 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // RowStyles are appended in call order, not by row index, so heights match rows only
            // while these calls stay in row order; row 8 gets the 100 % style because it is the
            // ninth appended.
            Add(grid, "SMTP SdI", hostBox, 0);
            Add(grid, "Porta", portBox, 1);
            var security = new FlowLayoutPanel { Dock = DockStyle.Fill };
            sslBox.Text = "STARTTLS porta 587";
            security.Controls.Add(sslBox);
            security.Controls.Add(tlsBox);
            Add(grid, "Sicurezza", security, 2);
            Add(grid, "Utenza SMTP", userBox, 3);
            Add(grid, "Password SMTP", passBox, 4);
            grid.Controls.Add(testBox, 0, 5);
            grid.SetColumnSpan(testBox, 2);
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            Add(grid, "Destinazione", recipientBox, 6);
            Add(grid, "Indirizzo test", addressField, 7);
            grid.Controls.Add(routerHelp, 0, 8);
            grid.SetColumnSpan(routerHelp, 2);
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            saveButton.AutoSize = true;
            saveButton.Dock = DockStyle.None;
            buttons.Controls.Add(saveButton);
            buttons.Controls.Add(evidenceButton);
            grid.Controls.Add(buttons, 0, 9);
            grid.SetColumnSpan(buttons, 2);
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            // Resolve enables this button only when the evidence file exists.
            evidenceButton.Click += (_, _) => Process.Start(new ProcessStartInfo(evidencePath) { UseShellExecute = true });
            Controls.Add(grid);
            testBox.CheckedChanged += (_, _) => Resolve();
            userBox.TextChanged += (_, _) => Resolve();
            recipientBox.TextChanged += (_, _) => Resolve();
            addressField.TextChanged += (_, _) => { if (!_loading) manual = true; };
            ResumeLayout(true);

            static void Add(TableLayoutPanel panel, string text, Control control, int row)
            {
                panel.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
                // Mono's table layout leaves a control anchored only left 0 pixels wide: it is stretched over the cell.
                control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                panel.Controls.Add(control, 1, row);
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            }
        }
        /// <summary>
        /// Test mode enables the recipient and locks the address field, otherwise the reverse. The
        /// help text ends one of three ways: no latest route, a route with evidence and its local
        /// time, or a route without evidence. A routing error empties the address and shows the
        /// message.
        /// </summary>
        void Resolve()
        {
            _loading = true; manual = false;
            _edit.User = userBox.Text.Trim(); _edit.From = _edit.User; recipientBox.Enabled = testBox.Checked; addressField.Enabled = !testBox.Checked;
            try
            {
                addressField.Text = _routes.RealAddress(_edit);
                var last = _routes.Latest(PecRouting.Sender(_edit));
                evidencePath = last?.EvidencePath ?? string.Empty;
                evidenceButton.Enabled = System.IO.File.Exists(evidencePath);
                routerHelp.Text = (testBox.Checked ? "Test" : "Indirizzo reale pubblico") + (last == null ? " non risolto." : last.EvidencePath.Length != 0 ? $" confermato {last.At.LocalDateTime:g}." : " confermato, prova non disponibile.");
            }
            catch (Exception x)
            {
                addressField.Text = string.Empty;
                routerHelp.Text = "Risoluzione non riuscita: " + x.Message;
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// Uses the constructor's config when given, else the stored one. A port outside 1 to 65535
        /// makes the portBox.Value assignment throw.
        /// </summary>
        void LoadSettings(object? _, EventArgs __)
        {
            var c = _config ?? SdiConfigManager.Load();
            PecRouting.Migrate(c);
            _edit = c;
            var user = c.User;
            var recipient = c.TestRecipient;
            hostBox.Text = c.Host; portBox.Value = c.Port; sslBox.Checked = c.Ssl; tlsBox.Checked = c.StartTls;
            userBox.Text = user; passBox.Text = c.GetPassword(); recipientBox.Text = recipient;
            // testBox only fires Resolve when its value changes, so this call guarantees one
            // resolution with every field loaded.
            testBox.Checked = PecRouting.IsTest(c); Resolve();
        }

        /// <summary>
        /// Checking SSL clears STARTTLS and moves port 587 to 465; other ports are kept.
        /// </summary>
        void SslChanged(object? _, EventArgs __)
        {
            if (sslBox.Checked) { tlsBox.Checked = false; if (portBox.Value == 587) portBox.Value = 465; }
        }

        void TlsChanged(object? _, EventArgs __)
        {
            if (tlsBox.Checked) { sslBox.Checked = false; if (portBox.Value == 465) portBox.Value = 587; }
        }

        /// <summary>
        /// Starts from the stored config, not _edit, so fields this form does not show keep their
        /// values. Any exception leaves the form open with a warning.
        /// </summary>
        void Save(object? _, EventArgs __)
        {
            try
            {
                var c = SdiConfigManager.Load();
                c.Host = hostBox.Text.Trim(); c.Port = (int)portBox.Value; c.Ssl = sslBox.Checked; c.StartTls = tlsBox.Checked;
                c.User = userBox.Text.Trim(); c.From = c.User; c.TestMode = testBox.Checked; c.TestRecipient = recipientBox.Text.Trim();
                // Retyping the resolved address in capitals records nothing, since the comparison
                // ignores case.
                if (!c.TestMode.Value && manual && !addressField.Text.Trim().Equals(_routes.RealAddress(c), StringComparison.OrdinalIgnoreCase))
                {
                    if (!PecRouting.IsSdi(addressField.Text.Trim())) throw new InvalidOperationException("Il router operativo è riservato o non valido.");
                    // Stored lower-cased with an empty evidence path, the case Resolve reports as
                    // confirmed without evidence.
                    _routes.Remember(new SdiRoute(PecRouting.Sender(c), addressField.Text.Trim().ToLowerInvariant(), DateTimeOffset.Now, string.Empty));
                }
                c.PecSdi = _routes.Destination(c);
                c.SetPassword(passBox.Text);
                SdiConfigManager.Save(c);
                MessageBox.Show(this, "Configurazione salvata. Il traffico dati condiviso resta nella Fattura PEC configurata.", "Configurazione PEC SdI", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception x) { MessageBox.Show(this, x.Message, "Configurazione non salvata", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        protected override void Dispose(bool disposing) { if (disposing && components != null) components.Dispose(); base.Dispose(disposing); }

        /// <summary>
        /// Port defaults to 465.
        /// </summary>
        void InitializeComponent()
        {
            hostBox = new TextBox(); portBox = new NumericUpDown(); sslBox = new CheckBox(); tlsBox = new CheckBox();
            userBox = new TextBox(); passBox = new TextBox(); recipientBox = new TextBox(); saveButton = new Button();
            var smtp = new Label { AutoSize = true }; var porta = new Label { AutoSize = true }; var sicurezza = new Label { AutoSize = true }; var utenza = new Label { AutoSize = true };
            var password = new Label { AutoSize = true }; var testo = new Label { AutoSize = true };
            ((System.ComponentModel.ISupportInitialize)portBox).BeginInit(); SuspendLayout();
            hostBox.Location = new Point(96, 16); hostBox.Name = "sdiHost"; hostBox.Size = new Size(230, 23); hostBox.TabIndex = 0;
            portBox.Location = new Point(96, 45); portBox.Maximum = 65535; portBox.Minimum = 1; portBox.Name = "sdiPort"; portBox.Size = new Size(80, 23); portBox.TabIndex = 1; portBox.Value = 465;
            sslBox.AutoSize = true; sslBox.Location = new Point(200, 46); sslBox.Name = "sdiSsl"; sslBox.Size = new Size(46, 19); sslBox.TabIndex = 2; sslBox.Text = "SSL"; sslBox.UseVisualStyleBackColor = true; sslBox.CheckedChanged += SslChanged;
            tlsBox.AutoSize = true; tlsBox.Location = new Point(252, 46); tlsBox.Name = "sdiTls"; tlsBox.Size = new Size(74, 19); tlsBox.TabIndex = 3; tlsBox.Text = "Start"; tlsBox.UseVisualStyleBackColor = true; tlsBox.CheckedChanged += TlsChanged;
            userBox.Location = new Point(96, 80); userBox.Name = "sdiUser"; userBox.Size = new Size(230, 23); userBox.TabIndex = 4;
            passBox.Location = new Point(96, 109); passBox.Name = "sdiPass"; passBox.PasswordChar = '●'; passBox.Size = new Size(230, 23); passBox.TabIndex = 5;
            recipientBox.Location = new Point(96, 138); recipientBox.Name = "sdiRecipient"; recipientBox.Size = new Size(230, 23); recipientBox.TabIndex = 6;
            saveButton.Location = new Point(251, 171); saveButton.Name = "saveButton"; saveButton.Size = new Size(75, 27); saveButton.TabIndex = 7; saveButton.Text = "Salva"; saveButton.UseVisualStyleBackColor = true;
            saveButton.Click += Save;
            smtp.Location = new Point(24, 19); smtp.Name = "sdiSmtp"; smtp.Size = new Size(31, 15); smtp.Text = "SMTP";
            porta.Location = new Point(24, 47); porta.Name = "sdiPortLabel"; porta.Size = new Size(32, 15); porta.Text = "Porta";
            sicurezza.Location = new Point(24, 83); sicurezza.Text = "Sicurezza";
            utenza.Location = new Point(24, 112); utenza.Text = "Password SMTP";
            password.Location = new Point(24, 141); password.Text = "Password";
            testo.Location = new Point(96, 171); testo.Text = "";
            AutoScaleDimensions = new SizeF(7F, 15F); AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(360, 214);
            Controls.Add(smtp); Controls.Add(porta); Controls.Add(sicurezza);
            Controls.Add(utenza); Controls.Add(password);
            Controls.Add(hostBox); Controls.Add(portBox); Controls.Add(sslBox); Controls.Add(tlsBox);
            Controls.Add(userBox); Controls.Add(passBox); Controls.Add(recipientBox); Controls.Add(saveButton);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Name = "sdiForm";
            StartPosition = FormStartPosition.CenterParent; Text = "SdI";
            Load += LoadSettings;
            ((System.ComponentModel.ISupportInitialize)portBox).EndInit(); ResumeLayout(false); PerformLayout();
        }
    }
}
