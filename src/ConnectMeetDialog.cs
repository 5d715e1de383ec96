/*
 * Modal dialog that takes a published meet ID and password, calls PublisherClient.ConnectAsync,
 * and on success stores the result in Connected and closes with DialogResult.OK. One connecting
 * flag is shared by the submit handler, the FormClosing handler and UpdateButtons. While a call is
 * pending, the inputs and Cancel are disabled and closing is refused. A failure keeps the dialog
 * open, shows the error text in red and leaves the typed values in place.
 */
using System.Drawing;
using System.Windows.Forms;

#pragma warning disable CA1416

namespace PelneNo.Publisher;

internal sealed class ConnectMeetDialog : Form
{
    private readonly TextBox remoteId;
    private readonly TextBox secret;
    private readonly CheckBox reveal;
    private readonly Label message;
    private readonly Button submit;
    private readonly Button cancel;
    /// <summary>
    /// True only while ConnectAsync is being awaited; UpdateButtons and the FormClosing handler
    /// both read it.
    /// </summary>
    private bool connecting;

    /// <summary>
    /// Assigned only from a completed ConnectAsync call, just before the dialog closes with OK.
    /// </summary>
    internal MeetReceipt? Connected { get; private set; }

    internal ConnectMeetDialog(string localTitle, Uri service, PublisherClient publisher)
    {
        // Turning UseMnemonic off shows an ampersand in the meet title or address as plain text.
        // The 410 width cap with zero height lets long lines wrap inside the 420-wide column.
        static Label Caption(string text) => new()
        {
            Text = text,
            AutoSize = true,
            UseMnemonic = false,
            MaximumSize = new Size(410, 0)
        };

        remoteId = new TextBox
        {
            Dock = DockStyle.Fill,
            AccessibleName = "Published meet ID",
            MaxLength = 64
        };
        secret = new TextBox
        {
            Dock = DockStyle.Fill,
            AccessibleName = "Publishing password",
            UseSystemPasswordChar = true,
            MaxLength = 128
        };
        reveal = new CheckBox { Text = "Show password", AutoSize = true };
        message = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(410, 0),
            ForeColor = Color.Firebrick,
            UseMnemonic = false
        };
        submit = new Button { Text = "Connect", AutoSize = true };
        cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };

        Text = "Connect to Existing Meet";
        Font = new Font("Segoe UI", 10.5F);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;

        var form = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(17),
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420F));

        void AddRow(Control control)
        {
            // RowCount++ gives the count before incrementing, so the first call uses row 0, the
            // next row 1, and so on in call order.
            int row = form.RowCount++;
            form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            form.Controls.Add(control, 0, row);
        }

        AddRow(Caption("Local meet: " + localTitle));
        AddRow(Caption("Results service: " + service.AbsoluteUri));
        AddRow(Caption("Published meet ID"));
        AddRow(remoteId);
        AddRow(Caption("Publishing password"));
        AddRow(secret);
        AddRow(reveal);
        AddRow(message);
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        // With right-to-left flow the first control added sits at the far right, so Cancel ends up
        // to the right of Connect.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(submit);
        AddRow(buttons);
        Controls.Add(form);
        AcceptButton = submit;
        CancelButton = cancel;

        reveal.CheckedChanged += (_, _) => secret.UseSystemPasswordChar = !reveal.Checked;
        remoteId.TextChanged += (_, _) => UpdateButtons();
        secret.TextChanged += (_, _) => UpdateButtons();
        FormClosing += (_, eventArgs) =>
        {
            // Blocks any attempt to close while a connect call is still pending.
            if (connecting)
                eventArgs.Cancel = true;
        };
        submit.Click += async (_, _) =>
        {
            // Stops a second click or Enter press from starting another call before the first one
            // finishes.
            if (connecting)
                return;
            connecting = true;
            UpdateButtons();
            message.Text = "Checking meet access…";
            message.ForeColor = SystemColors.ControlText;
            try
            {
                Connected = await publisher.ConnectAsync(remoteId.Text, secret.Text);
                // This must be cleared before Close; otherwise the FormClosing handler would see a
                // pending call and cancel the close.
                connecting = false;
                secret.Clear();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception exception)
            {
                // After a failure the typed ID and password stay in place, so the user can correct
                // them and retry.
                message.Text = Program.SafeMessage(exception);
                message.ForeColor = Color.Firebrick;
            }
            finally
            {
                // Runs on both paths; after a failure it enables the inputs and Cancel again.
                connecting = false;
                UpdateButtons();
            }
        };
        UpdateButtons();
        Shown += (_, _) => remoteId.Focus();
    }

    private void UpdateButtons()
    {
        // An ID of only whitespace counts as empty, but the password is checked untrimmed, so a
        // single space is enough to enable Connect.
        submit.Enabled = !connecting &&
            remoteId.Text.Trim().Length > 0 &&
            secret.Text.Length > 0;
        cancel.Enabled = remoteId.Enabled = secret.Enabled = reveal.Enabled = !connecting;
    }
}

#pragma warning restore CA1416
