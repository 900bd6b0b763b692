using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs window tests on an STA thread of their own, as Program.Main runs the window, and pumps its
/// messages while a test waits.
/// </summary>
internal static class Ui
{
    public static void Run(Action body)
    {
        Exception error = null;
        Thread thread = new Thread(() =>
        {
            try { body(); } catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null)
            throw new Exception("UI thread failed", error);
    }

    public static void PumpUntil(Func<bool> done, int timeoutMs = 60000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!done())
        {
            if (DateTime.Now > end)
                throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    /// <summary>
    /// Answers the next message box that opens over owner with result, and returns its caption.
    /// </summary>
    public static Func<string> Answer(Form owner, DialogResult result)
    {
        string caption = null;
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form != owner && form.Modal)
                {
                    timer.Stop();
                    caption = form.Text;
                    form.DialogResult = result;
                    return;
                }
            }
        };
        timer.Start();
        return () => caption;
    }

    /// <summary>
    /// Shows a main window and waits until its first run of checks has enabled the buttons.
    /// </summary>
    public static MainForm ShowMainForm()
    {
        MainForm form = new MainForm();
        form.Show();
        PumpUntil(() => Field<Button>(form, "_rerunButton").Enabled);
        return form;
    }
}
