/*
 * Starts the installer by running a Wizard on a single-threaded apartment UI thread.
 */
using System;
using System.Windows.Forms;

namespace CalvoTix {
static class Program {
    [STAThread] static void Main() { Application.EnableVisualStyles(); Application.Run(new Wizard()); }
}
}
