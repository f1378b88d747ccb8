/*
 * Builds a dark-themed card for one service: a title, a state badge, a health badge, a column of
 * key/value detail rows and a strip of six action buttons. The card only displays values and
 * forwards clicks; each button re-raises a card-level event, and the owner updates the display
 * through SetState, SetHealth and SetDetail. Detail rows are found by the key text passed to
 * AddDetail. The "PrivedorGuard" card gets six extra rows and a taller minimum height, and its
 * open button is labelled differently.
 */
namespace Privedor.Guard.ControlCenter;

internal sealed class ServiceCard : Panel
{
    private readonly Label _stateLabel;
    private readonly Label _healthBadge;
    public string ServiceName { get; }
    public string Url { get; }

    public event EventHandler? StartClicked;
    public event EventHandler? StopClicked;
    public event EventHandler? RestartClicked;
    public event EventHandler? OpenGuiClicked;
    public event EventHandler? CopyUrlClicked;
    public event EventHandler? ViewLogsClicked;

    /// <summary>
    /// Maps each detail key to its value label. Lookups ignore case, so SetDetail("url", …) finds
    /// the "URL" row. A repeated key would replace the earlier label here, although both labels
    /// stay on the card.
    /// </summary>
    private readonly Dictionary<string, Label> _detailValues = new(StringComparer.OrdinalIgnoreCase);

    public ServiceCard(string title, string subtitle, string serviceName, string url, Color accent)
    {
        ServiceName = serviceName;
        Url = url;
        Dock = DockStyle.Fill;
        // The 720 minimum leaves room for the six extra rows that only the "PrivedorGuard" card
        // adds below.
        MinimumSize = new Size(0, serviceName == "PrivedorGuard" ? 720 : 500);
        Padding = new Padding(22);
        Margin = new Padding(0, 0, 14, 0);
        BackColor = Color.FromArgb(16, 28, 45);
        Paint += MainForm.PaintRoundedPanel;

        // The rail's height is read from the card's Height at construction. The top and bottom
        // anchors then stretch the rail as the card is resized.
        var accentRail = new Panel { Left = 0, Top = 0, Width = 6, Height = Height, BackColor = accent, Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Bottom };
        Controls.Add(accentRail);

        var titleLabel = new Label { AutoSize = true, Text = title, Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Color.FromArgb(237, 244, 255), Left = 24, Top = 22 };
        Controls.Add(titleLabel);
        var subtitleLabel = new Label { AutoSize = true, Text = subtitle, Font = new Font("Segoe UI", 10), ForeColor = Color.FromArgb(159, 176, 200), Left = 26, Top = 57 };
        Controls.Add(subtitleLabel);

        _stateLabel = new Label
        {
            AutoSize = false,
            Text = "Checking…",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            BackColor = Color.FromArgb(20, 36, 58),
            ForeColor = accent,
            Width = 120,
            Height = 34,
            Left = 24,
            Top = 94,
            BorderStyle = BorderStyle.FixedSingle
        };
        Controls.Add(_stateLabel);

        _healthBadge = new Label
        {
            AutoSize = false,
            Text = "Checking health",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            BackColor = Color.FromArgb(20, 36, 58),
            ForeColor = Color.FromArgb(255, 204, 102),
            Width = 145,
            Height = 34,
            Left = 154,
            Top = 94,
            BorderStyle = BorderStyle.FixedSingle
        };
        Controls.Add(_healthBadge);

        // Detail rows start at y=150, just below the two badges, which span 94–128.
        var top = 150;
        // Each call returns the top of the next row: 150 → 200 → 250 → 300. Install path has a
        // 44-pixel value, so it advances to 300 + 50 + 22 = 372.
        top = AddDetail("Service name", serviceName, top);
        top = AddDetail("URL", url, top);
        top = AddDetail("Startup", "—", top);
        top = AddDetail("Install path", "—", top, 44);
        top = AddDetail("Version", "—", top);
        top = AddDetail("Health", "—", top);

        if (serviceName == "PrivedorGuard")
        {
            top = AddDetail("Protection", "—", top);
            top = AddDetail("License", "—", top);
            top = AddDetail("Collectors", "—", top);
            top = AddDetail("Datacenter", "—", top);
            top = AddDetail("Global reputation", "—", top);
            // The return value is discarded because this is the last row.
            _ = AddDetail("Assessment / LAN", "—", top, 38);
        }

        // Each button only raises the matching card event with the card as sender, so one handler
        // can serve several cards.
        var buttons = new[]
        {
            CreateButton("Start", Color.FromArgb(102, 214, 255), (_, _) => StartClicked?.Invoke(this, EventArgs.Empty)),
            CreateButton("Stop", Color.FromArgb(102, 214, 255), (_, _) => StopClicked?.Invoke(this, EventArgs.Empty)),
            CreateButton("Restart", Color.FromArgb(102, 214, 255), (_, _) => RestartClicked?.Invoke(this, EventArgs.Empty)),
            CreateButton(serviceName == "PrivedorGuard" ? "Open Guard" : "Open Datacenter", Color.FromArgb(102, 214, 255), (_, _) => OpenGuiClicked?.Invoke(this, EventArgs.Empty)),
            CreateButton("Copy URL", Color.FromArgb(103, 167, 255), (_, _) => CopyUrlClicked?.Invoke(this, EventArgs.Empty)),
            CreateButton("View logs", Color.FromArgb(103, 167, 255), (_, _) => ViewLogsClicked?.Invoke(this, EventArgs.Empty)),
        };

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 106,
            Padding = new Padding(20, 10, 12, 8),
            BackColor = Color.FromArgb(13, 24, 39),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoScroll = false
        };
        buttonPanel.Paint += MainForm.PaintRoundedPanel;
        foreach (var button in buttons)
        {
            button.Margin = new Padding(4, 4, 6, 4);
            buttonPanel.Controls.Add(button);
        }
        Controls.Add(buttonPanel);
        // Moves the bottom-docked strip to the front of the z-order, so it draws above any detail
        // labels it overlaps on a short card.
        buttonPanel.BringToFront();
        // Styles the URL value as a link; clicking it raises OpenGuiClicked, the same as the open
        // button. This runs after the "URL" row has been registered.
        if (_detailValues.TryGetValue("URL", out var urlValue)) { urlValue.ForeColor = Color.FromArgb(103, 167, 255); urlValue.Cursor = Cursors.Hand; urlValue.Font = new Font(urlValue.Font, FontStyle.Bold | FontStyle.Underline); urlValue.Click += (_, _) => OpenGuiClicked?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// Adds an upper-cased key label with its value label 18 pixels below, and records the value
    /// label under the key as given. It returns the next row's top.
    /// </summary>
    private int AddDetail(string key, string value, int top, int valueHeight = 22)
    {
        var keyLabel = new Label { AutoSize = true, Text = key.ToUpperInvariant(), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = Color.FromArgb(159, 176, 200), Left = 24, Top = top };
        Controls.Add(keyLabel);
        var valueLabel = new Label
        {
            AutoSize = false,
            Text = value,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = Color.FromArgb(237, 244, 255),
            Left = 24,
            Top = top + 18,
            Width = 475,
            Height = valueHeight,
            AutoEllipsis = true
        };
        Controls.Add(valueLabel);
        _detailValues[key] = valueLabel;
        // A row advances 50 pixels, plus any value height above 22. For example, a valueHeight of
        // 38 advances top by 66.
        return top + 50 + Math.Max(0, valueHeight - 22);
    }

    /// <summary>
    /// Creates a flat, fixed-size 132×38 button whose border takes the given accent color and whose
    /// click runs onClick.
    /// </summary>
    private static Button CreateButton(string text, Color accent, EventHandler onClick)
    {
        var button = new Button { Text = text, Width = 132, Height = 38 };
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Color.FromArgb(20, 36, 58);
        button.ForeColor = Color.FromArgb(237, 244, 255);
        button.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = accent;
        button.Click += onClick;
        return button;
    }

    public void SetState(string text, Color accent)
    {
        _stateLabel.Text = text;
        _stateLabel.ForeColor = accent;
    }

    public void SetHealth(string text, Color accent)
    {
        _healthBadge.Text = text;
        _healthBadge.ForeColor = accent;
    }

    public void SetDetail(string key, string value)
    {
        // Keys with no row are ignored. For example, "License" on a card other than
        // "PrivedorGuard" changes nothing.
        if (_detailValues.TryGetValue(key, out var label)) { label.Text = value; }
    }
}
