namespace CopyNETFiles_WinPE.My
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "8.0.0.0")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal static class MyProject
    {
        private static readonly MyApplication m_AppObject = new MyApplication();

        /// <summary>
        /// The one MyApplication of the program: its command line and its own folder.
        /// </summary>
        internal static MyApplication Application
        {
            [System.Diagnostics.DebuggerHidden()]
            get
            {
                return m_AppObject;
            }
        }
    }
}
