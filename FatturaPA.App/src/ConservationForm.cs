/*
 * Shows and stores a per-folder reminder about conserving received invoices. The form reads
 * conservation.json under root through ConservationSettings and shows links to the portal and the
 * guide. It also shows the selected service state, the time of the last save and a free-text note.
 * Saving writes a new reminder and closes the form with OK.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
namespace FatturaPA.App
{
    public sealed class ConservationForm : Form
    {
        public ConservationForm(string company, string root)
        {
            Text = "Conservazione · " + company; Size = new Size(820, 640); MinimumSize = new Size(760, 590);
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10); BackColor = Color.FromArgb(243, 246, 250);
            var info = ConservationSettings.Load(root);
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 7 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Sets one fixed height for each of the seven rows, in row order. Together they take
            // 503 pixels, plus 48 pixels of padding.
            foreach (int h in new[] { 45, 200, 50, 50, 38, 75, 45 }) panel.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            Controls.Add(panel);
            panel.Controls.Add(new Label { Text = "Conservazione delle fatture passive", Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 17, FontStyle.Bold) }, 0, 0);
            panel.Controls.Add(new Label { Dock = DockStyle.Fill, Text = $"La duplicazione foto di {company} non sostituisce il servizio obbligatorio della fattura digitale." }, 0, 1);
            var links = new FlowLayoutPanel { Dock = DockStyle.Fill };
            // Each link opens its URL through the shell when clicked.
            void Link(string text, string url) { var l = new LinkLabel { Text = text, AutoSize = true }; l.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); links.Controls.Add(l); }
            Link("Portale", ConservationSettings.PortalUrl); Link("Guida", ConservationSettings.GuideUrl);
            panel.Controls.Add(links, 0, 2);
            var service = new ComboBox { Name = "conservationService", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
            service.Items.AddRange(new object[] { "Da verificare", "Attivo", "Non sostituibile da foto" });
            // A stored Service that is not one of the three items leaves nothing selected, so the
            // first item is chosen.
            service.SelectedItem = info.Service; if (service.SelectedIndex < 0) service.SelectedIndex = 0;
            panel.Controls.Add(service, 0, 3);
            panel.Controls.Add(new Label { Dock = DockStyle.Fill, Text = info.CheckedAt == null ? "Controllo non ancora registrato." : $"Ultima verifica manuale: {info.CheckedAt.Value:dd/MM/yyyy HH:mm}." }, 0, 4);
            var note = new TextBox { Name = "conservationNote", Multiline = true, Dock = DockStyle.Fill, Text = info.Note, MaxLength = 1000, AccessibleDescription = "Appunti su periodo, referente e contratto" };
            panel.Controls.Add(note, 0, 5);
            var save = new Button { Text = "Salva promemoria", AutoSize = true, Dock = DockStyle.Left };
            save.Click += (_, _) => {
                // CheckedAt is set to the current time on every save, so the date shown next time
                // is the date of the last save. File errors from Save are not caught in this
                // handler.
                ConservationSettings.Save(root, new ConservationReminder((string?)service.SelectedItem ?? "Da verificare", DateTime.Now, note.Text.Trim()));
                DialogResult = DialogResult.OK; Close();
            };
            panel.Controls.Add(save, 0, 6);
        }
    }
    public sealed record ConservationReminder(string Service = "Da verificare", DateTime? CheckedAt = null, string Note = "");
    public static class ConservationSettings
    {
        public const string PortalUrl = "https://ivaservizi.agenziaentrate.gov.it/portale/";
        public const string GuideUrl = "https://agenziaentrate.gov.it/portale/web/guest/aree-tematiche/fatturazione-elettronica/guida-fatturazione-elettronica/come-predisporre-inviare-ricevere-fe/come-si-conservano-fe";
        /// <summary>
        /// A missing file or a JSON null gives the defaults. Malformed JSON throws from
        /// JsonSerializer, and the form constructor does not catch it.
        /// </summary>
        public static ConservationReminder Load(string root)
        {
            string path = System.IO.Path.Combine(root, "conservation.json");
            return !System.IO.File.Exists(path) ? new ConservationReminder() : System.Text.Json.JsonSerializer.Deserialize<ConservationReminder>(System.IO.File.ReadAllText(path)) ?? new ConservationReminder();
        }
        /// <summary>
        /// Creates root when it is missing, then replaces the whole file.
        /// </summary>
        public static void Save(string root, ConservationReminder value)
        {
            System.IO.Directory.CreateDirectory(root);
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "conservation.json"), System.Text.Json.JsonSerializer.Serialize(value));
        }
    }
}
