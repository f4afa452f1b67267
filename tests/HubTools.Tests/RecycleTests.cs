/*
 * Builds a trash under the test's HOME, with files and matching .trashinfo entries, and checks
 * recycle query and empty through one-shot runs.
 */
using Xunit;

namespace HubTools.Tests;

public class RecycleTests {
    [Fact]
    public void QueriesAndEmptiesTheTrash() {
        using var hub = new Hub();
        string trash = Path.Combine(hub.Home, ".local/share/Trash");
        Directory.CreateDirectory(Path.Combine(trash, "files/folder"));
        Directory.CreateDirectory(Path.Combine(trash, "info"));
        File.WriteAllText(Path.Combine(trash, "files/note.txt"), "hello");
        File.WriteAllText(Path.Combine(trash, "files/folder/inner.bin"), "1234567");
        File.WriteAllText(Path.Combine(trash, "info/note.txt.trashinfo"), "[Trash Info]\n");
        File.WriteAllText(Path.Combine(trash, "info/folder.trashinfo"), "[Trash Info]\n");

        // Two top-level items, and 5 + 7 = 12 bytes, with the file inside the folder counted.
        Assert.Equal((0, "ok:2:12"), hub.Run("recycle", "query"));
        Assert.Equal((0, "ok:emptied"), hub.Run("recycle", "empty"));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "files")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "info")));
        // Recycle with no subcommand answers as query does; emptying an already empty trash still
        // reports success.
        Assert.Equal((0, "ok:0:0"), hub.Run("recycle"));
        Assert.Equal((0, "ok:emptied"), hub.Run("recycle", "empty"));
    }
}
