using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Tests
{
    internal static class Ui
    {
        // Runs action on this thread while a timer answers every message box it opens, with OK or
        // Cancel, and returns the texts of the boxes answered.
        internal static List<string> AnswerMessageBoxes(bool ok, Action action)
        {
            List<string> answered = new List<string>();
            HashSet<Form> seen = new HashSet<Form>();
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form.GetType().Name != "MessageBoxForm" || !seen.Add(form))
                        continue;
                    answered.Add(form.Text);
                    (ok ? form.AcceptButton : form.CancelButton).PerformClick();
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Dispose();
            }
            return answered;
        }
    }
}
