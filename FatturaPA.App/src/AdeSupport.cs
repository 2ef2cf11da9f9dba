namespace FatturaPA.App;

/// <summary>What the user chose in the request history dialog.</summary>
internal enum HistoryChoice { None, Create, OpenExisting, Cancel }

/// <summary>A response of the AdE portal followed by the program, stored under responses/.</summary>
public sealed class AdeTrackedResponse
{
    public string Id { get; set; } = string.Empty;
    public AdeDownloadPlan Plan { get; set; } = null!;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
}

/// <summary>Script pieces shared by the portal scripts.</summary>
public static class AdeWaitScript
{
    /// <summary>Continues a const declaration with wait(f): resolves with the first truthy value of f, polling for up to 30 seconds.</summary>
    public const string ReadyFunction = "wait=(f,t=30000)=>new Promise((resolve,reject)=>{const start=Date.now();(function poll(){let v=null;try{v=f();}catch(e){}if(v)return resolve(v);if(Date.now()-start>t)return reject(new Error(\"timeout\"));setTimeout(poll,250);})();});";
}

/// <summary>Scripts run in the portal page of the download host.</summary>
public static class AdeDownloadHost
{
    /// <summary>Returns the address of the page the user opened.</summary>
    public const string Script = "location.href";
}

/// <summary>Dialog listing the prepared requests and cleaning them up.</summary>
internal sealed class AdeRequestBrokerDialog : Form
{
    public AdeRequestBrokerDialog()
    {
        Text = "Richieste ADE preparate";
        Size = new Size(640, 420);
        StartPosition = FormStartPosition.CenterParent;
        // The same folder AdePurchasesForm prepares its requests in by default.
        var root = Path.Combine(FatturaPA.Storage.Paths.BaseDir, "ADE_Acquisti");
        var list = new ListBox { Name = "AdeRequestBrokerList", Dock = DockStyle.Fill, DisplayMember = "Value" };
        void Reload()
        {
            list.Items.Clear();
            if (!Directory.Exists(root)) return;
            foreach (var dir in Directory.EnumerateDirectories(root).Where(d => File.Exists(Path.Combine(d, ".fatturapec-plan.json"))))
            {
                var plan = System.Text.Json.JsonSerializer.Deserialize<AdeDownloadPlan>(File.ReadAllText(Path.Combine(dir, ".fatturapec-plan.json")))!;
                list.Items.Add(new KeyValuePair<string, string>(dir, $"{plan.From:dd/MM/yyyy} - {plan.To:dd/MM/yyyy}{(plan.ByReceipt ? " (data ricezione)" : " (data emissione)")} · {Directory.EnumerateFiles(dir, "*.xml").Count()} richieste"));
            }
        }
        var remove = new Button { Name = "AdeRequestBrokerDelete", Text = "Elimina richiesta", AutoSize = true, Dock = DockStyle.Bottom };
        remove.Click += (_, _) => { if (list.SelectedItem is KeyValuePair<string, string> item) { Directory.Delete(item.Key, true); Reload(); } };
        Controls.Add(list);
        Controls.Add(remove);
        Reload();
    }
}
