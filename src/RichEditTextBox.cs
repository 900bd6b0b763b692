using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// RichTextBox that switches to another window class when its library loads.
/// </summary>
internal class RichEditTextBox : RichTextBox
{
    [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibrary(string fileName);

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams createParams = base.CreateParams;

            // If loading fails, the base class name is kept and the control is still created. The
            // module is not freed here, since the window class must stay available while the
            // handle exists. A P/Invoke that cannot be made, as where kernel32 is missing, counts as
            // a failed load.
            try
            {
                if (LoadLibrary(Module.af<string>(-1210472566)) != IntPtr.Zero)
                {
                    SetClassName(createParams, Module.ai<string>(-18932530));
                }
            }
            catch
            {
            }
            return createParams;
        }
    }

    public RichEditTextBox()
        : base()
    {
    }

    internal static void SetClassName(CreateParams createParams, string className)
    {
        createParams.ClassName = className;
    }
}
