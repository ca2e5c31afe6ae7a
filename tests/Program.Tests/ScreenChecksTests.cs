// The program's own screen checks for the login window and the accounting hub, built off-screen.
using System;
using System.Reflection;
using Xunit;

namespace Program.Tests
{
    // Shares the screens' collection: it starts and ends the static SessionContext.
    [Collection("Screens")]
    public class ScreenChecksTests
    {
        /// <summary>
        /// Finds the non-public static method with the given name on
        /// telvitia.ResponsiveLayoutSelfTests in the program's assembly and calls it with no
        /// arguments; the true argument to GetType makes a missing type throw at once.
        /// </summary>
        private static void RunCheck(string name)
        {
            MethodInfo check = typeof(telvitia.Program).Assembly.GetType("telvitia.ResponsiveLayoutSelfTests", true)
                .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
            // GetMethod returns null when no method matches, so a renamed check fails here rather
            // than with a NullReferenceException.
            Assert.NotNull(check);
            // Reflection wraps anything the check throws in TargetInvocationException, so the
            // inner exception is rethrown with the check's name in front to keep the real message
            // in the test report.
            try { check.Invoke(null, null); }
            catch (TargetInvocationException ex) { throw new Exception(name + ": " + ex.InnerException.Message, ex.InnerException); }
        }

        [Fact]
        public void LoginWindowKeepsItsLayout() { RunCheck("VerifyLoginLayout"); }

        [Fact]
        public void AccountingHubShowsItsTilesByTab()
        {
            // The hub is built inside a Manager session, and the finally block clears it so other
            // tests in the collection start without one.
            telvitia.SessionContext.Start("accounting-hub-test", "Manager", null);
            try
            {
                using (var form = new telvitia.AccountingHomeForm())
                {
                    // CreateControl builds the form and its child controls without showing them.
                    form.CreateControl();
                    var grid = form.Controls.Find("tileGrid", true)[0];
                    // The grid holds 6 tiles at first; clicking tab 2 must leave 4, and tab 3 must
                    // leave 8.
                    Assert.Equal(6, grid.Controls.Count);
                    foreach (var page in new[] { 2, 3 })
                    {
                        ((AntdUI.Button)form.Controls.Find("accountingPageTab" + page, true)[0]).PerformClick();
                        Assert.Equal(page == 2 ? 4 : 8, grid.Controls.Count);
                    }
                }
            }
            finally { telvitia.SessionContext.Clear(); }
        }
    }
}
