namespace CopyNETFiles_WinPE.My
{
    using Microsoft.VisualBasic.ApplicationServices;

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "8.0.0.0")]
    internal class MyApplication : ConsoleApplicationBase
    {
        [System.Diagnostics.DebuggerNonUserCode()]
        public MyApplication() : base()
        {
        }
    }
}
