/*
 * Builds a dialog that drives buying an activation through a ProductLicense: starting a checkout,
 * checking whether payment has arrived, and cancelling an unpaid checkout. Every network action
 * goes through either the cancel handler or StartPurchaseAsync. Both share the isBusy and
 * activationCompleted flags, so only one action runs at a time and nothing runs after activation.
 * A 10-second timer re-checks while a purchase is pending, and showing the form runs one check at
 * once if a purchase is already pending. Closing the form cancels in-flight calls through a shared
 * token and disposes the timer.
 */
namespace FatturaPA.App;

internal sealed class LicensePurchaseForm : System.Windows.Forms.Form
{
    internal LicensePurchaseForm(ProductLicense license)
    {
        Text = "Acquista attivazione";
        Name = "LicensePurchaseForm";
        Size = new System.Drawing.Size(650, 470);
        // Pinning the minimum to the starting size stops the 650x470 layout from being squeezed.
        MinimumSize = Size;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Font = new System.Drawing.Font("Segoe UI", 10f);
        BackColor = System.Drawing.Color.FromArgb(243, 246, 251);
        var root = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            Padding = new System.Windows.Forms.Padding(22),
            ColumnCount = 1,
            RowCount = 4
        };
        // After the 100-pixel absolute row, the percent rows split the remaining height in the
        // ratio 115:92:45.
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(
            System.Windows.Forms.SizeType.Percent, 115f));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(
            System.Windows.Forms.SizeType.Absolute, 100f));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(
            System.Windows.Forms.SizeType.Percent, 92f));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(
            System.Windows.Forms.SizeType.Percent, 45f));
        root.Controls.Add(new System.Windows.Forms.Label
        {
            Text =
                "Per usare FatturaPA+ Leggi numero di serie e codice fiscale. " +
                "Dopo l'accredito acquisti un abbonamento mensile sul portale sicuro: " +
                "paga con Apple, Link di Google, carta o altro metodo disponibile nel checkout.",
            Dock = System.Windows.Forms.DockStyle.Fill
        }, 0, 0);
        // This text reflects HasPendingPurchase only at construction; later handlers overwrite it
        // with results.
        var status = new System.Windows.Forms.Label
        {
            Text = license.HasPendingPurchase
                ? "Questa macchina ha già un checkout aperto; non potete aprirne un secondo finché non cancellate quello pendente."
                : "Al primo clic comparirà un checkout già impostato per questa macchina.",
            Dock = System.Windows.Forms.DockStyle.Fill,
            ForeColor = System.Drawing.Color.DarkBlue
        };
        root.Controls.Add(status, 0, 1);
        var actions = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            WrapContents = true
        };
        var primary = new System.Windows.Forms.Button
        {
            Name = "LicensePrimaryButton",
            Text = license.HasPendingPurchase
                ? "Apri checkout in questa pagina"
                : "Apri checkout sicuro",
            Width = 185,
            Height = 36
        };
        // Checking and cancelling only make sense with a pending purchase, so both start disabled
        // without one.
        var check = new System.Windows.Forms.Button
        {
            Name = "LicenseCheckButton",
            Text = "Verifica conferma reale",
            Width = 180,
            Height = 36,
            Enabled = license.HasPendingPurchase
        };
        var close = new System.Windows.Forms.Button
        {
            Text = "Chiudi",
            Width = 95,
            Height = 36,
            DialogResult = System.Windows.Forms.DialogResult.Cancel
        };
        var cancel = new System.Windows.Forms.Button
        {
            Text = "Cancella checkout pendente",
            Width = 240,
            Height = 36,
            Enabled = license.HasPendingPurchase
        };
        actions.Controls.AddRange([primary, check, close, cancel]);
        root.Controls.Add(actions, 0, 2);
        root.Controls.Add(new System.Windows.Forms.Label
        {
            Text =
                "Resta aperta fino all'avviso di completamento. " +
                "Quando riceve l'autorizzazione di addebito, il macchinario rilascia " +
                "la chiave e potrete usare l'app.",
            Dock = System.Windows.Forms.DockStyle.Fill
        }, 0, 3);
        Controls.Add(root);
        // With CancelButton set to this button, Esc closes the form, and the button itself returns
        // DialogResult.Cancel.
        CancelButton = close;

        // The interval is 10000 ms, so 10 seconds. The timer is only started by StartPurchaseAsync
        // once a result leaves a purchase still pending.
        var refreshTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        // These locals are captured by every handler. Handlers resume on the UI thread after
        // await, so plain bools are enough to block re-entry.
        bool isBusy = false;
        bool activationCompleted = false;
        var formClosing = new System.Threading.CancellationTokenSource();

        cancel.Click += async (_, _) =>
        {
            // Clicks that arrive during another call, or after activation, are ignored.
            if (isBusy || activationCompleted)
            {
                return;
            }

            isBusy = true;
            primary.Enabled = false;
            check.Enabled = cancel.Enabled = false;

            try
            {
                await license.CancelUnpaidPurchaseAsync(formClosing.Token);

                // The form may have closed during the await, so controls are touched only while it
                // is not disposed.
                if (!IsDisposed)
                {
                    // With the checkout gone there is nothing left to poll.
                    refreshTimer.Stop();
                    status.Text = "Checkout cancellato. La pagina pubblica non può più completare la vendita.";
                    primary.Text = "Apri checkout sicuro";
                }
            }
            catch
            {
                // Any failure leaves the pending state unchanged and only asks the user to retry.
                if (!IsDisposed)
                {
                    status.Text = "Non sono riuscito a cancellare il checkout. Riprova tra un attimo.";
                }
            }
            finally
            {
                isBusy = false;

                if (!IsDisposed)
                {
                    // Button states are recomputed from the license after the call; check follows
                    // cancel, so both need a still-pending purchase.
                    primary.Enabled = !activationCompleted;
                    cancel.Enabled = !activationCompleted &&
                        license.HasPendingPurchase;
                    check.Enabled = cancel.Enabled;
                }
            }
        };
        // A click on the primary button starts a new checkout. The check button and every timer
        // tick verify an existing one. A tick that fires while busy is dropped by the isBusy
        // guard.
        primary.Click += async (_, _) => await StartPurchaseAsync(false);
        check.Click += async (_, _) => await StartPurchaseAsync(true);
        refreshTimer.Tick += async (_, _) => await StartPurchaseAsync(true);
        Shown += async (_, _) =>
        {
            // A checkout left open from before is verified as soon as the form appears.
            if (license.HasPendingPurchase)
            {
                await StartPurchaseAsync(true);
            }
        };
        FormClosed += (_, _) =>
        {
            // Cancelling the token makes any awaited license call end with
            // OperationCanceledException, which StartPurchaseAsync swallows.
            refreshTimer.Dispose();
            formClosing.Cancel();
            formClosing.Dispose();
        };
        // checkExisting selects CheckPurchaseAsync (true) or BeginPurchaseAsync (false). The
        // result's message, checkout link and Activated flag then drive the UI and the timer.
        async System.Threading.Tasks.Task StartPurchaseAsync(bool checkExisting)
        {
            if (isBusy || activationCompleted)
            {
                return;
            }

            isBusy = true;
            // All buttons stay disabled for the whole call, so the user cannot start a second
            // action.
            primary.Enabled = check.Enabled = cancel.Enabled = false;
            status.Text = checkExisting ? "Verifica del pagamento..." : "Apertura checkout...";

            try
            {
                var result = checkExisting
                    ? await license.CheckPurchaseAsync(formClosing.Token)
                    : await license.BeginPurchaseAsync(formClosing.Token);

                if (IsDisposed)
                {
                    // The finally block still runs and clears isBusy, but skips the controls.
                    return;
                }

                status.Text = result.Message;

                if (result.Checkout is not null)
                {
                    // Shell execute hands the checkout URI to the system's default handler,
                    // normally the browser.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(result.Checkout.AbsoluteUri)
                    {
                        UseShellExecute = true
                    });
                }

                // Once this is true, the guard at the top blocks every later call, so activation
                // is effectively final.
                activationCompleted = result.Activated;
                status.ForeColor = activationCompleted
                    ? System.Drawing.Color.DarkGreen
                    : System.Drawing.Color.DarkBlue;

                if (activationCompleted)
                {
                    refreshTimer.Stop();
                }
                else if (license.HasPendingPurchase)
                {
                    // Polling continues only while the license still reports a pending purchase.
                    refreshTimer.Start();
                }
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (System.InvalidOperationException exception)
            {
                if (!IsDisposed)
                {
                    // InvalidOperationException messages are shown verbatim. Other errors get the
                    // generic unreachable-portal text, and cancellation from closing is silent.
                    status.Text = exception.Message;
                }
            }
            catch
            {
                if (!IsDisposed)
                {
                    status.Text = "Non sono riuscito a raggiungere il portale acquisti. Riprova tra un attimo.";
                }
            }
            finally
            {
                isBusy = false;

                if (!IsDisposed)
                {
                    primary.Enabled = !activationCompleted;
                    cancel.Enabled = !activationCompleted &&
                        license.HasPendingPurchase;
                    check.Enabled = !activationCompleted && license.HasPendingPurchase;
                    // The label is reset to the new-checkout wording after every attempt, whatever
                    // the outcome.
                    primary.Text = "Apri checkout sicuro";
                }
            }
        }
    }
}
