/*
 * These tests drive MainForm through reflection, the way a user would. Each test instance makes a
 * temp root whose Game_Data/app.info names a unique vendor, and builds the form on Ui.Run's shared
 * window thread. Dispose closes the form there, deletes the vendor's subtree under HKCU\Software
 * and removes the root. The tests set the values of the form's private controls, call its private
 * handlers by name, and answer modal dialogs through Ui.WithDialogs. They then check the files
 * under Data, the settings JSON and the registry preferences.
 */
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
        /// <summary>
        /// A fresh vendor per test keeps the registry data of separate tests and runs from mixing.
        /// </summary>
        readonly string vendor = "IxsatiaTests" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// The form belongs to the shared window thread, so every test touches it only inside
        /// Ui.Run.
        /// </summary>
        readonly MainForm form;

        public ManagerTests()
        {
            // The game's app.info names the registry key the manager keeps its per-account data under.
            Directory.CreateDirectory(Path.Combine(root, "Game_Data"));
            File.WriteAllLines(Path.Combine(root, "Game_Data", "app.info"), new[] { vendor, "Game" });
            form = Ui.Run(() => new MainForm(root, null));
        }

        public void Dispose()
        {
            // The form is closed and disposed on the thread that made it. throwOnMissingSubKey is
            // false, so a test that wrote no registry data does not fail here.
            Ui.Run(() => { form.Close(); form.Dispose(); });
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + vendor, false);
            Directory.Delete(root, true);
        }

        [Fact]
        public void DashboardAddsEditsAndDeletesAccounts() => Ui.Run(() =>
        {
            Ui.Field<TextBox>(form, "username").Text = "alice";
            Ui.Field<TextBox>(form, "password").Text = "pa55word";
            Ui.Field<ComboBox>(form, "gameTab").SelectedIndex = 1;
            // The argument false saves a new account; the password box holds the secret to be
            // stored.
            Ui.Call(form, "SaveAccount", false);
            string store = Path.Combine(root, "Data", "IXSATIA.accounts.json");
            // The store file must not contain the plain password, yet Password() gives it back
            // from the loaded account.
            Assert.DoesNotContain("pa55word", File.ReadAllText(store));
            Account saved = AccountStore.Load(store).Single();
            Assert.Equal("pa55word", saved.Password());
            Assert.NotNull(new IxsatiaWindowsPreferences(@"Software\" + vendor + @"\Game").Read("Game1.IXSATIA.AccountTabs.v1"));

            // A new window reads the account back in Game2, and an edit keeps its password.
            form.Dispose();
            // Grid column 4 shows Game2, because gameTab index 1 was chosen on save.
            MainForm reopened = new MainForm(root, null);
            DataGridView grid = Ui.Field<DataGridView>(reopened, "grid");
            Assert.Equal("Game2", grid.Rows[0].Cells[4].Value);
            grid.Rows[0].Selected = true;
            Ui.Field<ComboBox>(reopened, "mode").SelectedIndex = 1;
            // Here true edits the selected row. Mode index 1 is stored as Mode 2, and the password
            // survives even though the reopened form's password box was never filled.
            Ui.Call(reopened, "SaveAccount", true);
            saved = AccountStore.Load(store).Single();
            Assert.Equal(2, saved.Mode);
            Assert.Equal("pa55word", saved.Password());

            Ui.Field<DataGridView>(reopened, "grid").Rows[0].Selected = true;
            // Deleting asks for confirmation; the answer Yes empties the store.
            Ui.WithDialogs(() => Ui.Call(reopened, "DeleteAccounts"), dialog => Ui.Answer(dialog, DialogResult.Yes));
            Assert.Empty(AccountStore.Load(store));
            reopened.Dispose();
        });

        [Fact]
        public void DashboardRefusesABlankUserAndABadSize() => Ui.Run(() =>
        {
            Ui.Field<TextBox>(form, "password").Text = "x";
            // A blank username is refused before anything is saved.
            Assert.Throws<InvalidDataException>(() => Ui.Call(form, "SaveAccount", false));
            Ui.Field<TextBox>(form, "width").Text = "abc";
            // A width that is not a number is refused, and no Size file is written.
            Assert.Throws<InvalidDataException>(() => Ui.Call(form, "SaveSize"));
            Assert.False(File.Exists(Path.Combine(root, "Data", "Size")));
        });

        [Fact]
        public void SizeOkWritesTheSizeFileAndSettings() => Ui.Run(() =>
        {
            // The spaces are trimmed, so Data/Size reads "1280x720", and the height also reaches
            // the settings JSON.
            Ui.Field<TextBox>(form, "width").Text = " 1280 ";
            Ui.Field<TextBox>(form, "height").Text = "720";
            Ui.Call(form, "SaveSize");
            Assert.Equal("1280x720", File.ReadAllText(Path.Combine(root, "Data", "Size")));
            Assert.Equal(720, ManagerSettings.Load(Path.Combine(root, "Data", "IXSATIA.settings.json")).Height);
        });

        [Fact]
        public void StartShowsFiveTabsTheLinkServerAndResources() => Ui.Run(() =>
        {
            form.Show();
            // Showing the form starts its LinkServer; the loop polls up to 1 s for it to appear,
            // and it must listen on port 772.
            for (int i = 0; i < 50 && Ui.Field<LinkServer>(form, "server") == null; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            Assert.Equal(5, Ui.Field<TabControl>(form, "tabs").TabCount);
            Assert.Equal(772, Ui.Field<LinkServer>(form, "server").Port);
            Assert.StartsWith("IXSATIA sẵn sàng", Ui.Field<ToolStripStatusLabel>(form, "status").Text);
            // Waits 300 ms before refreshing; the CPU and RAM labels must then end in '%', and the
            // RAM bar must lie between 1 and 100.
            System.Threading.Thread.Sleep(300);
            Ui.Call(form, "UpdateResourceDisplay");
            Assert.EndsWith("%", Ui.Field<Label>(form, "cpuUsage").Text);
            Assert.EndsWith("%", Ui.Field<Label>(form, "ramUsage").Text);
            Assert.InRange(Ui.Field<ProgressBar>(form, "ramBar").Value, 1, 100);
        });

        [Fact]
        public void ClearDataEmptiesOnlyTheGameCache() => Ui.Run(() =>
        {
            // Clearing needs Game.exe and Game_Data/globalgamemanagers beside the manager.
            File.WriteAllText(Path.Combine(root, "Game.exe"), "");
            File.WriteAllText(Path.Combine(root, "Game_Data", "globalgamemanagers"), "");
            Directory.CreateDirectory(Path.Combine(root, "Data Game", "cache"));
            File.WriteAllText(Path.Combine(root, "Data Game", "file"), "");
            // After the answer Yes, both the subfolder and the file in "Data Game" are gone but
            // the folder itself stays; the manager's Data folder is left in place.
            Ui.WithDialogs(() => Ui.Call(form, "ClearGameData"), dialog => Ui.Answer(dialog, DialogResult.Yes));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "Data Game")));
            Assert.True(Directory.Exists(Path.Combine(root, "Data")));
        });

        [Fact]
        public void ClearDataNeedsTheGameBesideTheManager() => Ui.Run(() =>
        {
            // With no game beside the manager, clearing throws before any dialog opens.
            Assert.Throws<FileNotFoundException>(() => Ui.Call(form, "ClearGameData"));
        });

        [Fact]
        public void ContactFallsBackToAMessage() => Ui.Run(() =>
        {
            // Exactly one dialog appears, holding the fallback message with the contact address,
            // and it is answered OK.
            List<string> seen = Ui.WithDialogs(() => Ui.Call(form, "OpenContact"), dialog => Ui.Answer(dialog, DialogResult.OK));
            Assert.Equal("Mở trình duyệt và truy cập: https://zalo.me/0900000000", Assert.Single(seen));
        });

        [Fact]
        public void ControlGameSavesTextSettings() => Ui.Run(() =>
        {
            TabPage page = Ui.Field<TabControl>(form, "tabs").TabPages[1];
            // The tab-1 text box is found by its current text; after Update the new text lands in
            // Data/AutoChat and in the settings Chat field, and the status confirms the save.
            Ui.Find<TextBox>(page, "V.Norritec").Text = "xin chao";
            Ui.Click(Ui.All(page).OfType<Button>().First(button => button.Text == "Update"));
            Assert.Equal("xin chao", File.ReadAllText(Path.Combine(root, "Data", "AutoChat")));
            Assert.Equal("xin chao", ManagerSettings.Load(Path.Combine(root, "Data", "IXSATIA.settings.json")).Chat);
            Assert.StartsWith("Đã lưu cấu hình", Ui.Field<ToolStripStatusLabel>(form, "status").Text);
        });

        [Fact]
        public void AccountUpFlagsExcludeEachOtherAndWriteTheModFile() => Ui.Run(() =>
        {
            // Ticking Wallpaper sets Flags[1] and leaves Flags[0] false, and the Data/Mod file is
            // rewritten to start "0|0|0|".
            Ui.Find<CheckBox>(Ui.Field<TabControl>(form, "tabs").TabPages[2], "Wallpaper").Checked = true;
            ManagerSettings saved = ManagerSettings.Load(Path.Combine(root, "Data", "IXSATIA.settings.json"));
            Assert.True(saved.Flags[1]);
            Assert.False(saved.Flags[0]);
            Assert.StartsWith("0|0|0|", File.ReadAllText(Path.Combine(root, "Data", "Mod")));
        });

        [Fact]
        public void AutoItemIsAddedThenToggledInTheRegistry() => Ui.Run(() =>
        {
            // The add dialog takes a name in its first text box and an id in its second. OK stores
            // item 521 in the registry, disabled.
            Ui.WithDialogs(() => Ui.Click(Ui.Find<Button>(Ui.Field<TabControl>(form, "tabs").TabPages[2], "+ Thêm item")), dialog =>
            {
                TextBox[] boxes = Ui.All(dialog).OfType<TextBox>().ToArray();
                boxes[0].Text = "Capsule"; boxes[1].Text = "521";
                Ui.Click(Ui.Find<Button>(dialog, "OK"));
            });
            IxsatiaWindowsPreferences preferences = new IxsatiaWindowsPreferences(@"Software\" + vendor + @"\Game");
            CustomAutoItem item = CustomAutoItems.Decode(preferences.Read("Game1.IXSATIA.CustomItems.v1")).Single();
            Assert.Equal(521, item.Id);
            Assert.False(item.Enabled);
            ((CheckBox)Ui.All(form).First(control => control.Name == "CustomItem_521")).Checked = true;
            Assert.True(CustomAutoItems.Decode(preferences.Read("Game1.IXSATIA.CustomItems.v1")).Single().Enabled);
        });

        [Fact]
        public void TutorialAndInformationTabsShowTheirTexts() => Ui.Run(() =>
        {
            TabControl tabs = Ui.Field<TabControl>(form, "tabs");
            // The tutorial box on tab 3 starts with its first heading and a CRLF; tab 4 must hold
            // a control whose text starts with the donate note.
            TextBox tutorial = (TextBox)Ui.All(tabs.TabPages[3]).Single(control => control.Name == "TutorialCommands");
            Assert.StartsWith("1. Phím Tắt\r\n", tutorial.Text);
            Assert.Contains(Ui.All(tabs.TabPages[4]), control => control.Text.StartsWith("Nếu Ae Muốn Donate"));
        });
    }
}
