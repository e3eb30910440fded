/*
 * Clears the folder path on the wizard's folder page and checks that installing is refused with a
 * dialog, leaving the window on that page.
 */
using System.Windows.Forms;
using Xunit;

namespace BrireLin.Tests
{
    public class WizardTests
    {
        [Fact]
        public void PathPageRejectsAnEmptyPath()
        {
            using (var ui = new Ui(false, Ui.TempDir(), null))
            {
                ui.WaitFor("歡迎來到 這個谷！");
                ui.Click("下一步 >");
                Assert.Contains(Ui.DefaultFolder, ui.WaitFor("需要空間"));
                ui.Type(Ui.DefaultFolder, "");
                ui.Click("安裝");
                Form box = ui.Dialog("路徑不正確，請重新選擇。");
                // The dialog is closed through its own Invoke. The test then waits until only the
                // main window is open.
                box.Invoke((MethodInvoker)box.Close);
                Ui.Wait(() => Application.OpenForms.Count == 1, "對話框沒有關掉");
                Assert.Contains("選擇安裝位置", ui.Screen);
            }
        }
    }
}
