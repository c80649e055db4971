using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NroAccountManager;
using NroProtocol;
using NroStorage;
using Xunit;

namespace IxsatiaSuite.Tests
{
    public sealed class ManagerTests : IDisposable
    {
        readonly string root = Ui.TempRoot();
        readonly string vendor = "IxsatiaTests" + Guid.NewGuid().ToString("N");
        readonly MainForm form;

        public ManagerTests()
        {
            // The game's app.info names the registry key the manager keeps its per-account data under.
            Directory.CreateDirectory(Path.Combine(root, "Game_Data"));
            File.WriteAllLines(Path.Combine(root, "Game_Data", "app.info"), new[] { vendor, "Game" });
            form = new MainForm(root, null);
        }

        public void Dispose()
        {
            form.Dispose();
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + vendor, false);
            Directory.Delete(root, true);
        }

        [Fact]
        public void DashboardAddsEditsAndDeletesAccounts()
        {
            Ui.Field<TextBox>(form, "username").Text = "alice";
            Ui.Field<TextBox>(form, "password").Text = "pa55word";
            Ui.Field<ComboBox>(form, "gameTab").SelectedIndex = 1;
            Ui.Call(form, "SaveAccount", false);
            string store = Path.Combine(root, "Data", "IXSATIA.accounts.json");
            Assert.DoesNotContain("pa55word", File.ReadAllText(store));
            Account saved = AccountStore.Load(store).Single();
            Assert.Equal("pa55word", saved.Password());
            Assert.NotNull(new IxsatiaWindowsPreferences(@"Software\" + vendor + @"\Game").Read("Game1.IXSATIA.AccountTabs.v1"));

            // A new window reads the account back in Game2, and an edit keeps its password.
            form.Dispose();
            MainForm reopened = new MainForm(root, null);
            DataGridView grid = Ui.Field<DataGridView>(reopened, "grid");
            Assert.Equal("Game2", grid.Rows[0].Cells[4].Value);
            grid.Rows[0].Selected = true;
            Ui.Field<ComboBox>(reopened, "mode").SelectedIndex = 1;
            Ui.Call(reopened, "SaveAccount", true);
            saved = AccountStore.Load(store).Single();
            Assert.Equal(2, saved.Mode);
            Assert.Equal("pa55word", saved.Password());

            Ui.Field<DataGridView>(reopened, "grid").Rows[0].Selected = true;
            Ui.WithDialogs(() => Ui.Call(reopened, "DeleteAccounts"), dialog => Ui.Answer(dialog, DialogResult.Yes));
            Assert.Empty(AccountStore.Load(store));
            reopened.Dispose();
        }
    }
}
