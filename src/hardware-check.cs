/*
 * A Windows Forms tool runs the checks of an EnvironmentChecker and shows the resulting report, or
 * runs checks without a window when given command-line arguments. MainForm lays out a status
 * label, a read-only rich text report and a row of buttons. When the form is shown, it runs the
 * checks on a thread-pool task and sends progress text back to the UI thread with BeginInvoke. It
 * then refreshes the status and colours each report line by its prefix. Program.Main picks one of
 * three file-writing modes from args[0], or starts the form if none matches.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The main window. One EnvironmentChecker instance is shared by the check runs, the certificate
/// install, the server-status dialog and the report export.
/// </summary>
internal class MainForm : Form {
  /// <summary>
  /// The read-only report area. Each progress message replaces its whole text, and the final report
  /// then replaces it again with per-line colouring.
  /// </summary>
  private readonly RichEditTextBox _output;

  /// <summary>
  /// Shows the run-in-progress message, then the overall status, or the error text if a run threw.
  /// </summary>
  private readonly Label _statusLabel;

  private readonly Button _installCertificateButton;

  private readonly Button _serverStatusButton;

  private readonly Button _saveReportButton;

  private readonly Button _copyReportButton;

  private readonly Button _rerunButton;

  /// <summary>
  /// Written by RunAllChecks on a worker thread. Every button that reads it is disabled until that
  /// run's completion has been posted back, so the UI thread does not touch it mid-run.
  /// </summary>
  private readonly EnvironmentChecker _checker = new EnvironmentChecker();

  public MainForm() {
    SetText(this, Module.ag<string>(822418939));
    SetFont(this, CreateFont(Module.af<string>(-878893361), 10.5f));
    SetSize(this, new Size(1000, 800));
    SetStartPosition(this, FormStartPosition.CenterScreen);

    _statusLabel = CreateStatusLabel();
    SetDock(_statusLabel, DockStyle.Top);
    SetHeight(_statusLabel, 64);
    SetPadding(_statusLabel, new Padding(12, 8, 12, 8));
    SetFont(_statusLabel, CreateBoldFont(Module.af<string>(-878893361), 13f, FontStyle.Bold));
    SetText(_statusLabel, Module.ag<string>(-708470294));

    // Scroll bars, colours and border are set before the control is added, so it first appears
    // already styled.
    _output = new RichEditTextBox();
    SetReadOnly(_output, true);
    SetScrollBars(_output, RichTextBoxScrollBars.Vertical);
    SetDetectUrls(_output, false);
    SetDock(_output, DockStyle.Fill);
    SetBackColor(_output, Color.White);
    SetForeColor(_output, StatusTheme.InfoColor);
    SetBorderStyle(_output, BorderStyle.None);
    SetFont(_output, CreateFont(Module.aj<string>(-515663088), 10.5f));

    FlowLayoutPanel buttonPanel = CreateButtonPanel();
    SetDock(buttonPanel, DockStyle.Bottom);
    SetHeight(buttonPanel, 56);
    SetPadding(buttonPanel, new Padding(8));

    // Every button starts disabled (see CreateButton) and becomes usable only after the first run
    // finishes.
    _installCertificateButton = CreateButton(Module.af<string>(1922369352), new EventHandler(OnInstallCertificateClick));
    _serverStatusButton = CreateButton(Module.ah<string>(-1675164030), new EventHandler(OnServerStatusClick));
    _saveReportButton = CreateButton(Module.ag<string>(-188671920), new EventHandler(OnSaveReportClick));
    _copyReportButton = CreateButton(Module.aj<string>(925286672), new EventHandler(OnCopyReportClick));
    _rerunButton = CreateButton(Module.ah<string>(1780531103), new EventHandler(OnRerunClick));

    AddControls(GetChildControls(buttonPanel), new Control[] {
      _installCertificateButton,
      _serverStatusButton,
      _saveReportButton,
      _copyReportButton,
      _rerunButton
    });

    // The Fill control is added first. Docking lays out the last-added controls first, so the Top
    // label and Bottom panel claim their edges and the report takes the space that remains.
    AddControl(GetFormControls(this), _output);
    AddControl(GetFormControls(this), _statusLabel);
    AddControl(GetFormControls(this), buttonPanel);

    // Checks start from Shown, not from the constructor, so the window and its handle exist before
    // the worker begins posting progress with BeginInvoke.
    AddShownHandler(this, new EventHandler(OnFormShown));
  }

  /// <summary>
  /// Every button is created disabled, and FinishChecks or the certificate handler turns them back
  /// on.
  /// </summary>
  private Button CreateButton(string text, EventHandler onClick) {
    Button button = CreateButtonControl();
    SetText(button, text);
    SetAutoSize(button, true);
    SetHeight(button, 40);
    SetPadding(button, new Padding(6, 2, 6, 2));
    SetEnabled(button, false);
    AddClickHandler(button, onClick);
    return button;
  }

  /// <summary>
  /// The five buttons are always toggled together, so no action can start while a run or an install
  /// is under way.
  /// </summary>
  private void SetButtonsEnabled(bool enabled) {
    Button[] buttons = new Button[] {
      _installCertificateButton,
      _serverStatusButton,
      _saveReportButton,
      _copyReportButton,
      _rerunButton
    };
    foreach (Button button in buttons) {
      SetEnabled(button, enabled);
    }
  }

  /// <summary>
  /// RunChecks runs on the default task scheduler, so it is off the UI thread. OnChecksCompleted is
  /// a continuation that runs whether the task succeeded or threw.
  /// </summary>
  private void StartChecks() {
    SetButtonsEnabled(false);
    SetText(_statusLabel, Module.ai<string>(-1012269341));
    ContinueTask(StartTask(GetTaskFactory(), new Action(RunChecks)), new Action<Task>(OnChecksCompleted));
  }

  /// <summary>
  /// Reads the checker's overall status and report after a run or dialog. A status string with no
  /// mapped colour falls back to InfoColor.
  /// </summary>
  private void RefreshStatus() {
    string status = _checker.GetOverallStatus();
    SetText(_statusLabel, status);
    SetForeColor(_statusLabel, StatusTheme.ParseStatusColor(status) ?? StatusTheme.InfoColor);
    RenderReport(_checker.BuildReportText());
  }

  /// <summary>
  /// Sets the text once, then styles each line by selecting its character range. The offsets assume
  /// each separator between lines takes exactly one character in the box's stored text.
  /// </summary>
  private void RenderReport(string report) {
    string normalized = ReplaceText(report, Module.ai<string>(1962045761), Module.ag<string>(-1611486738));
    string[] lines = SplitText(normalized, new char[] { '\n' });
    Font regularFont = GetControlFont(_output);
    Font boldFont = CreateStyledFont(regularFont, FontStyle.Bold);

    SetText(_output, JoinText(Module.ah<string>(1380048743), lines));

    int position = 0;
    foreach (string line in lines) {
      // TrimStart with an empty array removes leading white space, so indented lines still match
      // the prefix tests below.
      string trimmed = TrimStartChars(line, new char[0]);
      Color color = StatusTheme.InfoColor;
      bool bold = false;
      // The first matching branch wins. Lines that ParseStatusColor already accepts never reach
      // the prefix rules.
      Color? lineColor = StatusTheme.ParseStatusColor(line);

      if (lineColor.HasValue) {
        color = lineColor.Value;
        // Status lines are bold unless the trimmed line starts with this particular prefix.
        bold = !StartsWithText(trimmed, Module.af<string>(-1539523769), StringComparison.Ordinal);
      } else if (StartsWithText(trimmed, Module.ag<string>(-722351623), StringComparison.Ordinal)) {
        // The status is read from the trimmed text after its first 4 characters. For example, a
        // 9-character line passes its last 5 characters to ParseStatusColor, and if that gives no
        // colour, InfoColor is used.
        color = StatusTheme.ParseStatusColor(SkipChars(trimmed, 4)) ?? StatusTheme.InfoColor;
        bold = true;
      } else if (StartsWithText(trimmed, Module.ag<string>(-2131285112), StringComparison.Ordinal)) {
        color = StatusTheme.MutedColor;
      } else if (StartsWithText(trimmed, Module.ag<string>(-571889990), StringComparison.Ordinal)
          || StartsWithText(trimmed, Module.af<string>(-23598506), StringComparison.Ordinal)
          || StartsWithText(trimmed, Module.af<string>(-1672847849), StringComparison.Ordinal)
          || StartsWithText(trimmed, Module.ag<string>(1438393446), StringComparison.Ordinal)
          || StartsWithText(trimmed, Module.af<string>(1210244916), StringComparison.Ordinal)) {
        // Any of these five prefixes gives AccentColor in bold.
        color = StatusTheme.AccentColor;
        bold = true;
      } else if (StartsWithText(trimmed, Module.af<string>(-107690891), StringComparison.Ordinal)
          || StartsWithText(trimmed, Module.ag<string>(-406803797), StringComparison.Ordinal)) {
        // These two prefixes give BorderColor in the regular font.
        color = StatusTheme.BorderColor;
      }

      // An empty line gets no styling but still advances the offset by 1. For the lines "ab", ""
      // and "c", the styled ranges start at 0 and 4.
      if (GetTextLength(line) > 0) {
        SelectRange(_output, position, GetTextLength(line));
        SetSelectionColor(_output, color);
        SetSelectionFont(_output, bold ? boldFont : regularFont);
      }
      position += GetTextLength(line) + 1;
    }

    // Clears the last selection so no line stays highlighted and the caret returns to the start.
    SelectRange(_output, 0, 0);
  }

  /// <summary>
  /// Nothing happens unless the user confirms with OK. The install runs on the UI thread, with
  /// buttons disabled for its duration.
  /// </summary>
  private void OnInstallCertificateClick(object sender, EventArgs e) {
    DialogResult result = ShowMessageDialog(this, Module.aj<string>(-474484676), Module.af<string>(577422530), MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
    if (result != DialogResult.OK) {
      return;
    }
    SetButtonsEnabled(false);
    _checker.InstallTestCertificate();
    RefreshStatus();
    SetButtonsEnabled(true);
  }

  /// <summary>
  /// The dialog gets the shared checker. The report and label are rebuilt after it closes, so they
  /// reflect the checker's state at that point.
  /// </summary>
  private void OnServerStatusClick(object sender, EventArgs e) {
    using (ServerStatusForm form = new ServerStatusForm(_checker)) {
      ShowFormDialog(form, this);
    }
    RefreshStatus();
  }

  private void OnSaveReportClick(object sender, EventArgs e) {
    // The name comes from a format string filled with the machine name and the current local time,
    // and the file is written to the user's desktop.
    string fileName = FormatReportName(Module.ai<string>(-1706480394), GetMachineName(), DateTime.Now);
    string path = CombinePath(GetFolderPath(Environment.SpecialFolder.DesktopDirectory), fileName);
    try {
      // UTF-8 is written with a byte-order mark. Any failure, such as an unwritable path, is shown
      // in a warning dialog instead of propagating.
      WriteAllTextFile(path, _checker.BuildReportText(), CreateUtf8Encoding(true));
      ShowInfoMessage(this, ConcatThree(Module.ai<string>(-1785497453), path, Module.ah<string>(971562914)), Module.af<string>(-1339006311));
    } catch (Exception ex) {
      ShowMessageDialog(this, ConcatThree(Module.ag<string>(-1232234762), GetExceptionMessage(ex), Module.ah<string>(462451792)), Module.ah<string>(1922883643), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
    }
  }

  private void OnCopyReportClick(object sender, EventArgs e) {
    SetClipboard(_checker.BuildReportText());
    ShowInfoMessage(this, Module.ah<string>(-2057929550), Module.ah<string>(1970049506));
  }

  private void OnRerunClick(object sender, EventArgs e) {
    StartChecks();
  }

  private void OnFormShown(object sender, EventArgs e) {
    StartChecks();
  }

  /// <summary>
  /// Runs on a pool thread. FinishChecks is queued before any error message, and posted calls run
  /// in order, so the buttons come back and the error text is applied after RefreshStatus.
  /// </summary>
  private void OnChecksCompleted(Task task) {
    InvokeAsync(this, new Action(FinishChecks));
    // A run that threw shows its error in the status label in place of the partial result's status.
    if (task.IsFaulted) {
      // GetBaseException unwraps the task's AggregateException to the innermost exception, whose
      // message is shown.
      BeginInvoke(new Action<string>(ShowChecksError), GetExceptionMessage(task.Exception.GetBaseException()));
    }
  }

  private void ShowChecksError(string message) {
    SetText(_statusLabel, message);
    SetForeColor(_statusLabel, StatusTheme.FailColor);
  }

  /// <summary>
  /// Runs on the worker thread. Every progress callback from the checker arrives here off the UI
  /// thread.
  /// </summary>
  private void RunChecks() {
    _checker.RunAllChecks(new Action<string>(ReportProgress));
  }

  private void FinishChecks() {
    RefreshStatus();
    SetButtonsEnabled(true);
  }

  /// <summary>
  /// A new OutputUpdater per call binds each queued update to its own text. BeginInvoke returns at
  /// once, so the worker never waits for the UI.
  /// </summary>
  private void ReportProgress(string text) {
    OutputUpdater updater = new OutputUpdater();
    updater.ProgressText = text;
    updater.Owner = this;
    InvokeAsync(this, new Action(updater.ApplyText));
  }

  /// <summary>
  /// From here on, each static member forwards one framework call or property set.
  /// </summary>
  internal static void SetText(Control control, string text) {
    control.Text = text;
  }

  internal static Font CreateFont(string family, float emSize) {
    return new Font(family, emSize);
  }

  internal static void SetFont(Control control, Font font) {
    control.Font = font;
  }

  internal static void SetSize(Form form, Size size) {
    form.Size = size;
  }

  internal static void SetStartPosition(Form form, FormStartPosition startPosition) {
    form.StartPosition = startPosition;
  }

  internal static Label CreateStatusLabel() {
    return new Label();
  }

  internal static void SetDock(Control control, DockStyle dock) {
    control.Dock = dock;
  }

  internal static void SetHeight(Control control, int height) {
    control.Height = height;
  }

  internal static void SetPadding(Control control, Padding padding) {
    control.Padding = padding;
  }

  internal static Font CreateBoldFont(string family, float emSize, FontStyle style) {
    return new Font(family, emSize, style);
  }

  internal static void SetReadOnly(TextBoxBase textBox, bool readOnly) {
    textBox.ReadOnly = readOnly;
  }

  internal static void SetScrollBars(RichTextBox richTextBox, RichTextBoxScrollBars scrollBars) {
    richTextBox.ScrollBars = scrollBars;
  }

  internal static void SetDetectUrls(RichTextBox richTextBox, bool detectUrls) {
    richTextBox.DetectUrls = detectUrls;
  }

  internal static void SetBackColor(Control control, Color backColor) {
    control.BackColor = backColor;
  }

  internal static void SetForeColor(Control control, Color foreColor) {
    control.ForeColor = foreColor;
  }

  internal static void SetBorderStyle(TextBoxBase textBox, BorderStyle borderStyle) {
    textBox.BorderStyle = borderStyle;
  }

  internal static FlowLayoutPanel CreateButtonPanel() {
    return new FlowLayoutPanel();
  }

  internal static Control.ControlCollection GetChildControls(Control control) {
    return control.Controls;
  }

  internal static void AddControls(Control.ControlCollection controlCollection, Control[] controls) {
    controlCollection.AddRange(controls);
  }

  internal static Control.ControlCollection GetFormControls(Control control) {
    return control.Controls;
  }

  internal static void AddControl(Control.ControlCollection controlCollection, Control control) {
    controlCollection.Add(control);
  }

  internal static void AddShownHandler(Form form, EventHandler value) {
    form.Shown += value;
  }

  internal static Button CreateButtonControl() {
    return new Button();
  }

  internal static void SetAutoSize(Control control, bool autoSize) {
    control.AutoSize = autoSize;
  }

  internal static void SetEnabled(Control control, bool enabled) {
    control.Enabled = enabled;
  }

  internal static void AddClickHandler(Control control, EventHandler value) {
    control.Click += value;
  }

  internal static TaskFactory GetTaskFactory() {
    return Task.Factory;
  }

  internal static Task StartTask(TaskFactory factory, Action action) {
    return factory.StartNew(action);
  }

  internal static Task ContinueTask(Task antecedent, Action<Task> continuationAction) {
    return antecedent.ContinueWith(continuationAction);
  }

  internal static string ReplaceText(string input, string oldValue, string newValue) {
    return input.Replace(oldValue, newValue);
  }

  internal static string[] SplitText(string s, char[] separator) {
    return s.Split(separator);
  }

  internal static Font GetControlFont(Control control) {
    return control.Font;
  }

  /// <summary>
  /// Builds a font with the same family and size as the prototype but the given style.
  /// </summary>
  internal static Font CreateStyledFont(Font prototype, FontStyle newStyle) {
    return new Font(prototype, newStyle);
  }

  internal static string JoinText(string separator, string[] value) {
    return string.Join(separator, value);
  }

  internal static string TrimStartChars(string s, char[] trimChars) {
    return s.TrimStart(trimChars);
  }

  internal static bool StartsWithText(string s, string value, StringComparison comparisonType) {
    return s.StartsWith(value, comparisonType);
  }

  /// <summary>
  /// Substring throws ArgumentOutOfRangeException when startIndex exceeds the string length.
  /// </summary>
  internal static string SkipChars(string s, int startIndex) {
    return s.Substring(startIndex);
  }

  internal static int GetTextLength(string s) {
    return s.Length;
  }

  internal static void SelectRange(TextBoxBase textBoxBase, int start, int length) {
    textBoxBase.Select(start, length);
  }

  internal static void SetSelectionColor(RichTextBox richTextBox, Color value) {
    richTextBox.SelectionColor = value;
  }

  internal static void SetSelectionFont(RichTextBox richTextBox, Font value) {
    richTextBox.SelectionFont = value;
  }

  internal static DialogResult ShowMessageDialog(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) {
    return MessageBox.Show(owner, text, caption, buttons, icon);
  }

  internal static DialogResult ShowFormDialog(Form form, IWin32Window owner) {
    return form.ShowDialog(owner);
  }

  internal static string GetMachineName() {
    return Environment.MachineName;
  }

  internal static string FormatReportName(string format, object arg0, object arg1) {
    return string.Format(format, arg0, arg1);
  }

  internal static string GetFolderPath(Environment.SpecialFolder folder) {
    return Environment.GetFolderPath(folder);
  }

  internal static string CombinePath(string path1, string path2) {
    return Path.Combine(path1, path2);
  }

  /// <summary>
  /// Passing true makes the encoding emit a UTF-8 byte-order mark.
  /// </summary>
  internal static UTF8Encoding CreateUtf8Encoding(bool encoderShouldEmitUTF8Identifier) {
    return new UTF8Encoding(encoderShouldEmitUTF8Identifier);
  }

  internal static void WriteAllTextFile(string path, string contents, Encoding encoding) {
    File.WriteAllText(path, contents, encoding);
  }

  internal static string ConcatThree(string str0, string str1, string str2) {
    return str0 + str1 + str2;
  }

  internal static DialogResult ShowInfoMessage(IWin32Window owner, string text, string caption) {
    return MessageBox.Show(owner, text, caption);
  }

  internal static string GetExceptionMessage(Exception exception) {
    return exception.Message;
  }

  internal static void SetClipboard(string text) {
    Clipboard.SetText(text);
  }

  /// <summary>
  /// Posts the delegate to the control's UI thread without waiting. This needs the control's window
  /// handle to exist.
  /// </summary>
  internal static IAsyncResult InvokeAsync(Control control, Delegate method) {
    return control.BeginInvoke(method);
  }

  /// <summary>
  /// Carries one progress string from the worker thread to the UI thread.
  /// </summary>
  private sealed class OutputUpdater {
    public string ProgressText;

    public MainForm Owner;

    public void ApplyText() {
      SetControlText(Owner._output, ProgressText);
    }

    internal static void SetControlText(Control control, string text) {
      control.Text = text;
    }
  }
}

/// <summary>
/// Entry point. A matching args[0] selects a command-line mode that writes to a file and returns 0
/// without opening a window.
/// </summary>
internal static class Program {
  /// <summary>
  /// Tells Windows this process handles DPI scaling itself. It is called before any window exists.
  /// </summary>
  [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
  private static extern bool SetProcessDpiAware();

  /// <summary>
  /// WinForms controls and Clipboard.SetText need a single-threaded apartment thread.
  /// </summary>
  [STAThread]
  private static int Main(string[] args) {
    // args[1] is the output path. args[2] and args[3] are passed to ReportLoader.Load, and args[3]
    // must parse as an int or int.Parse throws.
    if (args.Length >= 4 && IsEqual(args[0], Module.af<string>(-2110474450))) {
      ReportLoader loader = ReportLoader.Load(args[2], int.Parse(args[3]));
      // A header formatted with the loader's host and port is prepended to its report.
      // File.WriteAllText without an encoding writes UTF-8 with no byte-order mark.
      WriteTextFile(args[1], ConcatStrings(FormatMessage(Module.af<string>(1615804498), loader.Host, loader.Port), loader.GetReportText()));
      return 0;
    }

    if (args.Length >= 4 && IsEqual(args[0], Module.aj<string>(-1946889144))) {
      string detail;
      // args[2] is parsed as the build number. The bool is true only when args[3] equals one fixed
      // string exactly.
      TestStatus status = EnvironmentChecker.EvaluateWindowsBuild(int.Parse(args[2]), IsEqual(args[3], Module.ah<string>(-2010763687)), out detail);
      // The enum is written by name, such as "Warn", followed by a separator and the detail text.
      WriteFileWithEncoding(args[1], ConcatObjects(status, Module.aj<string>(239341990), detail), CreateUtf8Encoding(true));
      return 0;
    }

    // Runs every check synchronously on this thread and discards progress. The report is written
    // only when args[1] is given, otherwise nothing is output.
    if (args.Length >= 1 && IsEqual(args[0], Module.ag<string>(-219160856))) {
      EnvironmentChecker checker = new EnvironmentChecker();
      checker.RunAllChecks(new Action<string>(IgnoreProgress));
      string report = checker.BuildReportText();
      if (args.Length >= 2) {
        WriteFileWithEncoding(args[1], report, CreateUtf8Encoding(true));
      }
      return 0;
    }

    // Any exception from the DPI call is ignored, and startup continues.
    try {
      SetProcessDpiAware();
    } catch {
    }
    // Both settings must come before the first window is created.
    // SetCompatibleTextRenderingDefault throws InvalidOperationException after that, which is why
    // MainForm is constructed last.
    EnableVisualStyles();
    SetCompatibleTextRendering(false);
    RunApplication(new MainForm());
    return 0;
  }

  private static void IgnoreProgress(string text) {
  }

  internal static bool IsEqual(string a, string b) {
    return a == b;
  }

  internal static string FormatMessage(string format, object arg0, object arg1) {
    return string.Format(format, arg0, arg1);
  }

  internal static string ConcatStrings(string a, string b) {
    return a + b;
  }

  internal static void WriteTextFile(string path, string contents) {
    File.WriteAllText(path, contents);
  }

  /// <summary>
  /// string.Concat turns each object into its string form and treats null as empty.
  /// </summary>
  internal static string ConcatObjects(object str0, object str1, object str2) {
    return string.Concat(str0, str1, str2);
  }

  internal static UTF8Encoding CreateUtf8Encoding(bool encoderShouldEmitUTF8Identifier) {
    return new UTF8Encoding(encoderShouldEmitUTF8Identifier);
  }

  internal static void WriteFileWithEncoding(string path, string contents, Encoding encoding) {
    File.WriteAllText(path, contents, encoding);
  }

  internal static void EnableVisualStyles() {
    Application.EnableVisualStyles();
  }

  internal static void SetCompatibleTextRendering(bool value) {
    Application.SetCompatibleTextRenderingDefault(value);
  }

  internal static void RunApplication(Form mainForm) {
    Application.Run(mainForm);
  }
}

/// <summary>
/// Each member has an explicit value, so conversions to and from int do not depend on declaration
/// order.
/// </summary>
internal enum TestStatus {
  Pass = 0,
  Warn = 1,
  Fail = 2,
  Info = 3,
  NotTested = 4,
}
