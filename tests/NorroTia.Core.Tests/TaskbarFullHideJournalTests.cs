/*
 * Checks that TaskbarFullHideJournal.Parse reads back what the default System.Text.Json serializer
 * writes for a journal. It must return null rather than throw for a wrong schema version, a
 * missing required member, a shell record failing its checks, or input that is not a journal
 * object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroTia.Core.Taskbar;

namespace NorroTia.Core.Tests;

public class TaskbarFullHideJournalTests
{
    /// <summary>
    /// A fixed UTC tick count shared by the journal and its shell record, so both sides compare
    /// exactly.
    /// </summary>
    private static readonly long Ticks = new DateTime(2025, 5, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

    private static TaskbarFullHideJournal Journal() => new(
        TaskbarFullHideJournal.CurrentSchemaVersion, Guid.NewGuid(), 4321, Ticks, 1,
        new TaskbarFullHideShell(812, Ticks, [0x10010, 0x20020]));

    [Fact]
    public void Parse_ReadsTheJournalTheHostWrites()
    {
        var written = Journal();
        // The host writes the journal with the default serializer (TaskbarFullHideRecovery.Save).
        var parsed = TaskbarFullHideJournal.Parse(JsonSerializer.Serialize(written));

        Assert.NotNull(parsed);
        // The shell is compared apart from the rest of the record, its handles element by element
        // and its process id directly.
        Assert.Equal(written with { Shell = null }, parsed with { Shell = null });
        Assert.Equal(written.Shell!.TaskbarHandles, parsed.Shell!.TaskbarHandles);
        Assert.Equal(812u, parsed.Shell.ExplorerPid);
    }

    [Theory]
    [InlineData("SchemaVersion", "2")]
    [InlineData("OriginalAppBarFlags", null)] // required member missing
    [InlineData("Shell", """{"ExplorerPid":812,"ExplorerStartedUtcTicks":5,"TaskbarHandles":[0]}""")]
    public void Parse_RefusesAJournalFailingItsChecks(string member, string? valueJson)
    {
        // Starts from a valid serialized journal and changes a single member, so only that member
        // can make Parse refuse it.
        var node = JsonSerializer.SerializeToNode(Journal())!.AsObject();
        if (valueJson is null)
            node.Remove(member);
        else
            node[member] = JsonNode.Parse(valueJson);

        Assert.Null(TaskbarFullHideJournal.Parse(node.ToJsonString()));
    }

    [Theory]
    [InlineData("not a journal")]
    [InlineData("null")]
    public void Parse_RefusesGarbage(string json) => Assert.Null(TaskbarFullHideJournal.Parse(json));
}
