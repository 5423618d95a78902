/*
 * Shows a fixed-size dialog that collects install options, validates the chosen folder with
 * Setup.CheckDirectory, runs Setup.Install on a worker thread, and then offers to start the
 * installed app. Passing a previous registration switches it to upgrade mode: the folder is locked
 * to the old location and the shortcut boxes start from the earlier choices. The one content panel
 * is cleared and rebuilt for each stage (options, progress, completion), and the shared next
 * button gets a new click handler at each stage. While the worker runs, installRunning stops the
 * form from closing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

sealed class InstallWizard : Form {
    static readonly Color Ink = Color.FromArgb(28, 34, 52);
    static readonly Color Muted = Color.FromArgb(78, 87, 110);
    static readonly Color Paper = Color.FromArgb(246, 247, 251);
    static readonly Color Divider = Color.FromArgb(225, 228, 236);
    readonly Panel content;
    readonly Label caption;
    readonly Button cancel;
    readonly Button next;
    /// <summary>
    /// Null means a fresh install; any other value turns on upgrade mode throughout the form.
    /// </summary>
    readonly Setup.Registration previous;
    readonly string action;
    Icon productIcon;
    string destination;
    /// <summary>
    /// Set and cleared only on the UI thread, and read by the FormClosing handler.
    /// </summary>
    bool installRunning;

    internal InstallWizard(Setup.Registration previous) {
        this.previous = previous;
        // Reused as the next button's label and in the progress title.
        action = previous == null ? "安装" : "升级";
        Text = "DorriDor Agent 安装向导";
        ClientSize = new Size(606, 426);
        Font = new Font("Microsoft YaHei UI", 9F);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Paper;
        AutoScaleMode = AutoScaleMode.Dpi;
        // May be null; the header picture copes with that, and Dispose releases the icon the form
        // holds.
        productIcon = Setup.ProductIcon();
        Icon = productIcon;

        var header = new Panel { BackColor = Ink, Bounds = new Rectangle(0, 0, 606, 91) };
        header.AccessibleName = "DorriDor Agent";
        var mark = new PictureBox {
            Bounds = new Rectangle(26, 20, 49, 49), Image = productIcon == null ? null : productIcon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom
        };
        header.Controls.Add(mark);
        header.Controls.Add(new Label { Text = "DorriDor Agent", ForeColor = Color.White, Font = new Font(Font, FontStyle.Bold),
            Bounds = new Rectangle(89, 20, 300, 23) });
        caption = new Label { Text = "安装选项", ForeColor = Color.FromArgb(201, 210, 237), Bounds = new Rectangle(89, 45, 380, 23) };
        header.Controls.Add(caption);
        header.Controls.Add(new Label { Text = Setup.Version, ForeColor = Color.FromArgb(201, 210, 237), TextAlign = ContentAlignment.MiddleRight,
            Bounds = new Rectangle(480, 29, 97, 28) });
        Controls.Add(header);
        content = new Panel { Bounds = new Rectangle(0, 91, 606, 264) };
        Controls.Add(content);
        Controls.Add(new Panel { Bounds = new Rectangle(0, 355, 606, 1), BackColor = Divider });
        cancel = new Button { Text = "取消", Bounds = new Rectangle(347, 374, 108, 35), DialogResult = DialogResult.Cancel };
        cancel.Click += delegate { Close(); };
        next = new Button { Text = action, Bounds = new Rectangle(469, 374, 108, 35), BackColor = Ink, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        next.FlatAppearance.BorderColor = Ink;
        Controls.Add(cancel);
        Controls.Add(next);
        CancelButton = cancel;
        AcceptButton = next;
        // Blocks every way of closing, including Escape through CancelButton and the title-bar
        // close, until the worker reports success or failure.
        FormClosing += (sender, args) => { if (installRunning) args.Cancel = true; };
        // A fresh install starts with both shortcut boxes checked, while an upgrade reuses the
        // stored folder and choices.
        ShowOptions(previous == null ? Setup.DefaultDirectory : previous.Directory,
            previous == null || previous.StartMenu, previous == null || previous.Desktop);
    }

    /// <summary>
    /// Titles get 14-point bold in the dark colour and other labels get the muted colour in the
    /// form font, all at the left margin of 28.
    /// </summary>
    Label AddLabel(string value, int top, int width, int height, bool title) {
        var label = new Label { Text = value, ForeColor = title ? Ink : Muted, Font = title ? new Font(Font.FontFamily, 14F, FontStyle.Bold) : Font,
            Bounds = new Rectangle(28, top, width, height) };
        content.Controls.Add(label);
        return label;
    }

    void ShowOptions(string selectedDirectory, bool withStart, bool withDesktop) {
        AddLabel(previous == null ? "选择应用的安装位置" : "升级 DorriDor Agent", 23, 550, 31, true);
        AddLabel(previous == null ? "为当前 Windows 用户安装。你可以选择其他驱动器或文件夹。" : "应用将在原位置升级。你的本机项目、对话和设置将保留。",
            60, 550, 25, false);
        // Read-only during an upgrade, so the install stays in place.
        var directory = new TextBox { Bounds = new Rectangle(28, 101, 432, 27), Text = selectedDirectory, ReadOnly = previous != null, AccessibleName = "安装位置" };
        var browse = new Button { Text = "浏览…", Bounds = new Rectangle(470, 96, 107, 34), Enabled = previous == null };
        browse.Click += delegate {
            using (var dialog = new FolderBrowserDialog { Description = "选择 DorriDor Agent 的安装文件夹", ShowNewFolderButton = true,
                SelectedPath = InitialFolder(directory.Text) }) {
                if (dialog.ShowDialog(this) == DialogResult.OK) directory.Text = dialog.SelectedPath;
            }
        };
        var start = new CheckBox { Text = "添加到开始菜单", Checked = withStart, Bounds = new Rectangle(28, 151, 265, 28) };
        var desktop = new CheckBox { Text = "创建桌面快捷方式", Checked = withDesktop, Bounds = new Rectangle(28, 182, 265, 28) };
        var note = AddLabel("安装目录应为空，或由安装程序创建。", 226, 550, 30, false);
        if (previous != null) note.Text = "已安装 " + previous.Version + "  ·  新版本 " + Setup.Version;
        content.Controls.AddRange(new Control[] { directory, browse, start, desktop });
        // Declared before it is assigned so the delegate can unsubscribe itself. On a validation
        // error it stays attached for another try. On success it is removed, so a later return to
        // the options page leaves exactly one handler.
        EventHandler install = null;
        install = delegate {
            try {
                destination = Setup.CheckDirectory(directory.Text);
            } catch (Exception error) {
                MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                directory.Focus();
                return;
            }
            next.Click -= install;
            BeginInstall(start.Checked, desktop.Checked);
        };
        next.Click += install;
    }

    /// <summary>
    /// Falls back step by step: the folder itself, then its parent, then the user profile. For
    /// example, a missing C:\Apps\New with an existing C:\Apps gives C:\Apps. A root path gives a
    /// null parent, which fails the Exists check.
    /// </summary>
    static string InitialFolder(string value) {
        if (Directory.Exists(value)) return value;
        try {
            string parent = Path.GetDirectoryName(value);
            if (Directory.Exists(parent)) return parent;
        } catch (ArgumentException) { }
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    /// <summary>
    /// Disposing a control removes it from its parent, so index 0 always holds the next control and
    /// the loop ends when the panel is empty.
    /// </summary>
    void ClearContent() { while (content.Controls.Count != 0) content.Controls[0].Dispose(); }

    void BeginInstall(bool withStart, bool withDesktop) {
        installRunning = true;
        caption.Text = "安装进度";
        // Disabling both buttons stops a second install from starting.
        next.Enabled = false; cancel.Enabled = false; ClearContent();
        AddLabel("正在" + action + " DorriDor Agent", 25, 550, 31, true);
        var status = AddLabel("正在准备文件…", 72, 550, 27, false);
        var meter = new ProgressBar { Style = ProgressBarStyle.Continuous, Bounds = new Rectangle(28, 115, 549, 12), AccessibleName = "安装进度" };
        content.Controls.Add(meter);
        var work = new System.Threading.Thread(delegate() {
            try {
                // The folder is copied into a local at thread start so the worker does not read a
                // field the UI thread may change.
                string folder = destination;
                Action<int, string> setProgress = delegate(int percentage, string message) {
                    // Posts asynchronously to the UI thread, which owns the controls, so the
                    // worker never blocks. The meter keeps the default 0 to 100 range.
                    BeginInvoke((Action)delegate { status.Text = message; meter.Value = percentage; });
                };
                Setup.Install(folder, withStart, withDesktop, setProgress);
                // Queued after all earlier progress posts, so the completion page appears only
                // after the last update.
                BeginInvoke((Action)ShowComplete);
            } catch (Exception error) {
                // Restores the options page with the same folder and checkbox choices.
                // installRunning is cleared first so the window can close once the message is
                // dismissed.
                BeginInvoke((Action)delegate {
                    installRunning = false;
                    MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    ClearContent(); caption.Text = "安装选项"; next.Enabled = true; cancel.Enabled = true;
                    ShowOptions(destination, withStart, withDesktop);
                });
            }
        });
        // The apartment state must be set before Start. The thread is a foreground thread by
        // default, so the process stays alive until it ends.
        work.SetApartmentState(System.Threading.ApartmentState.STA); work.Start();
    }

    void ShowComplete() {
        installRunning = false;
        caption.Text = "安装完成"; ClearContent();
        AddLabel("DorriDor Agent 已就绪", 23, 550, 33, true);
        AddLabel("安装位置", 68, 550, 23, false);
        content.Controls.Add(new TextBox { Bounds = new Rectangle(28, 98, 549, 27), Text = destination, ReadOnly = true, AccessibleName = "安装位置" });
        var open = new CheckBox { Text = "启动 DorriDor Agent", Checked = true, Bounds = new Rectangle(28, 152, 265, 28) };
        content.Controls.Add(open);
        // The install handler was removed earlier, so this finish handler is the only one on the
        // button.
        cancel.Visible = false; next.Text = "完成"; next.Enabled = true;
        next.Click += delegate {
            // If the launch fails, the window stays open so the user can clear the box and finish.
            try { if (open.Checked) Setup.OpenAgent(destination); }
            catch (Exception error) { MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            Close();
        };
        next.Focus();
    }

    protected override void Dispose(bool disposing) {
        if (disposing && productIcon != null) productIcon.Dispose();
        base.Dispose(disposing);
    }
}
