using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The setup dialog's folder checks, driven as a user would: its message boxes and the folder
/// browser are answered by a timer on the same message loop.
/// </summary>
public class SetupFormTests
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    static T Field<T>(SetupForm form, string name)
    {
        return (T)typeof(SetupForm).GetField(name, Private).GetValue(form);
    }

    /// <summary>
    /// Calls a private handler and clicks the button named answer in each window it opens; returns
    /// how many windows it answered.
    /// </summary>
    static int Call(SetupForm form, string method, string answer)
    {
        int answered = 0;
        using (var timer = new Timer { Interval = 200 })
        {
            timer.Tick += delegate
            {
                foreach (Form open in new ArrayList(Application.OpenForms))
                    if (open != form)
                        foreach (Control control in open.Controls)
                            if (control is Button && control.Text == answer) { answered++; ((Button)control).PerformClick(); }
            };
            timer.Start();
            typeof(SetupForm).GetMethod(method, Private).Invoke(form, null);
        }
        return answered;
    }

    [Theory]
    [InlineData("")]
    [InlineData("Games/VelraTor")]
    [InlineData("/")]
    public void EmptyRelativeOrRootFolderIsRefused(string folder)
    {
        using (var form = new SetupForm(folder))
        {
            Assert.StartsWith("Hãy chọn một thư mục", Field<Label>(form, "space").Text);
            Assert.Equal(1, Call(form, "Accept", "OK"));
            Assert.Null(form.Folder);
            Assert.Equal(DialogResult.None, form.DialogResult);
        }
    }

    [Fact]
    public void WritableFolderIsAccepted()
    {
        var folder = Path.Combine(Fixture.NewFolder(), "VelraTor");
        using (var form = new SetupForm(folder))
        {
            Assert.Equal(0, Call(form, "Accept", "OK"));
            Assert.Equal(folder, form.Folder);
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }
    }

    [Fact]
    public void BrowseStartsAtTheNearestFolderAndAppendsVelraTor()
    {
        var existing = Fixture.NewFolder();
        using (var form = new SetupForm(Path.Combine(existing, "New", "Game")))
        {
            Assert.Equal(1, Call(form, "Browse", "OK"));
            Assert.Equal(Path.Combine(existing, "VelraTor"), Field<TextBox>(form, "path").Text);
        }
    }
}
