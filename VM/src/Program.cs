using System;
using System.Windows.Forms;

namespace VM
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Form1 form = new Form1();
            form.SimFilePath = args[0];
            Application.Run(form);
        }
    }
}
