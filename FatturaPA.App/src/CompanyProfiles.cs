/*
 * Lists the stored companies and lets the user pick one or start a new one. CompanyProfiles scans
 * the companies folder under its root and reads each company's display name from its company.json.
 * CompanyPicker shows those entries and returns either the chosen id or a freshly generated one
 * for a new company.
 */
using System.Text.Json;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

/// <summary>
/// The companies kept under the global folder: "default" in the folder itself, the others in
/// companies/&lt;guid&gt;. The name shown is the stored company's Denominazione.
/// </summary>
public sealed class CompanyProfiles
{
    public static CompanyProfiles Default { get; } = new(Paths.GlobalDir);
    private readonly string root;
    public CompanyProfiles(string root) => this.root = root;

    /// <summary>
    /// The "default" entry always comes first, even when no companies folder exists. Only
    /// subfolders whose names parse as a 32-digit GUID without hyphens (the "N" format) are added,
    /// so any other folder is ignored.
    /// </summary>
    public List<(string Id, string Name)> List()
    {
        var folder = Path.Combine(root, "companies");
        var ids = new List<string> { "default" };
        if (Directory.Exists(folder))
            ids.AddRange(Directory.EnumerateDirectories(folder).Select(Path.GetFileName).Where(id => Guid.TryParseExact(id, "N", out _))!);
        return ids.Select(id => (id, Name(id))).ToList();
    }

    /// <summary>
    /// Falls back to the id when the file is missing, the name is blank, or reading or parsing
    /// fails with an I/O, JSON or access error. Any other exception still propagates to the caller.
    /// </summary>
    private string Name(string id)
    {
        try
        {
            var file = Path.Combine(Paths.CompanyDirectory(root, id), "data", "company.json");
            var name = File.Exists(file) ? JsonSerializer.Deserialize<Company>(File.ReadAllText(file))?.Denominazione : null;
            return string.IsNullOrWhiteSpace(name) ? id : name!;
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { return id; }
    }
}

/// <summary>Chooses one of the stored companies or a new one (a new id).</summary>
public sealed class CompanyPicker : Form
{
    private readonly ListBox list = new() { Dock = DockStyle.Fill };
    public string? SelectedId { get; private set; }

    public CompanyPicker(CompanyProfiles profiles, string activeId)
    {
        Text = "Account"; Size = new Size(480, 360); StartPosition = FormStartPosition.CenterParent;
        var entries = profiles.List();
        foreach (var (id, name) in entries) list.Items.Add(new KeyValuePair<string, string>(id, name));
        list.DisplayMember = "Value";
        // If activeId is not listed, FindIndex returns -1 and Math.Max selects the first entry,
        // "default". Because that entry is always present, the list always starts with a
        // selection, which the Open handler's cast relies on.
        list.SelectedIndex = Math.Max(0, entries.FindIndex(entry => entry.Id == activeId));
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
        var open = new Button { Text = "Apri", AutoSize = true };
        var create = new Button { Text = "Nuova azienda", AutoSize = true };
        var cancel = new Button { Text = "Annulla", AutoSize = true, DialogResult = DialogResult.Cancel };
        open.Click += (_, _) => Choose(((KeyValuePair<string, string>)list.SelectedItem!).Key);
        list.DoubleClick += (_, _) => { if (list.SelectedItem != null) Choose(((KeyValuePair<string, string>)list.SelectedItem).Key); };
        // The new id uses the same "N" format that List accepts, so the company's folder is listed
        // once it has been created.
        create.Click += (_, _) => Choose(Guid.NewGuid().ToString("N"));
        buttons.Controls.AddRange(new Control[] { cancel, open, create });
        Controls.Add(list); Controls.Add(buttons);
        AcceptButton = open; CancelButton = cancel;
    }

    private void Choose(string id)
    {
        SelectedId = id;
        DialogResult = DialogResult.OK;
    }
}
