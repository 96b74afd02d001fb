/*
 * Checks the pricing and context-window tables, model labels, MCP tool names and source labels,
 * using fixed ids and no files. Both tables look up a model id by its longest listed prefix, and
 * an id that matches no row gives null.
 */
using Bravibex.Domain;

namespace Bravibex.Tests;

public class DomainTests
{
    [Fact]
    public void Usage_is_priced_by_the_row_of_its_dated_id_and_an_unlisted_model_is_unpriced()
    {
        var calculator = new CostCalculator(PricingTable.Current());
        var usage = new TokenUsage(1_000_000, 100_000, 2_000_000, 400_000, 100_000);

        // Sonnet 4.5 at 3 / 15: 3 + 1.5 + 2M × 0.30 + 0.4M × 3.75 + 0.1M × 6 = 3 + 1.5 + 0.6 + 1.5 + 0.6.
        Assert.Equal(new Money(7.2m), calculator.Calculate("claude-sonnet-4-5-20250929", usage));
        // An id with no listed prefix, or one made only of whitespace, gives null rather than a
        // zero price.
        Assert.Null(calculator.Calculate("claude-fable-5", usage));
        Assert.Null(calculator.Calculate("  ", usage));
    }

    [Fact]
    public void Longest_listed_prefix_decides_the_row_and_opus_4_rows_match_only_their_dated_ids()
    {
        var table = PricingTable.Current();
        // gpt-5-mini wins over gpt-5 because it is the longer matching prefix.
        Assert.Equal(0.25m, table.Find("gpt-5-mini-2025")!.Value.InputPerMillionTokens);
        // A GPT-5.x id the list lacks falls to the gpt-5 row.
        Assert.Equal("gpt-5", table.Find("gpt-5.4")!.Value.ModelId);
        // The Opus 4 row matches its dated id, while claude-opus-4-7 gets no row even though it
        // starts with claude-opus-4.
        Assert.Equal(15m, table.Find("claude-opus-4-20250514")!.Value.InputPerMillionTokens);
        Assert.Null(table.Find("claude-opus-4-7"));
        Assert.Null(table.Find("claude-sonnet-5"));
    }

    [Fact]
    public void Context_window_is_found_by_longest_prefix_and_unlisted_models_have_none()
    {
        var table = ContextWindowTable.Current();
        // Dated ids still find their rows, and different models map to ExtendedWindow or
        // StandardWindow.
        Assert.Equal(ContextWindowTable.ExtendedWindow, table.Find("claude-opus-4-6-20260201"));
        Assert.Equal(ContextWindowTable.StandardWindow, table.Find("claude-haiku-4-5-20251001"));
        Assert.Null(table.Find("gpt-5-codex"));
        Assert.Null(table.Find(""));
    }

    [Fact]
    public void Model_id_gets_its_label_family_and_version_rank()
    {
        Assert.Equal("GPT 5.5 Pro", ModelFamily.Of("gpt-5.5-pro-2026"));
        // An id with no known family comes back unchanged, while whitespace gives Unknown.
        Assert.Equal("mistral-large", ModelFamily.Of("mistral-large"));
        Assert.Equal(ModelFamily.Unknown, ModelFamily.Of(" "));
        // FamilyOf works on a display label such as Opus 4.8, and a raw model id gives Unknown.
        Assert.Equal("Opus", ModelFamily.FamilyOf("Opus 4.8"));
        Assert.Equal(ModelFamily.Unknown, ModelFamily.FamilyOf("claude-opus-4-8"));
        Assert.Equal(1, ModelFamily.VersionRankOf("Opus 4.8"));
        Assert.Equal(0, ModelFamily.VersionRankOf("Opus 5"));
    }

    [Fact]
    public void Mcp_tool_name_gives_its_server_and_display_group()
    {
        // The server is the segment between mcp__ and the next double underscore, so the rest of
        // the name may contain more of them.
        Assert.True(McpToolName.TryGetServer("mcp__github__search__issues", out var server));
        Assert.Equal("github", server);
        // The display group is the server name with a capital first letter. A name that is not an
        // MCP tool is its own group.
        Assert.Equal("Github", McpToolName.DisplayGroup("mcp__github__search_issues"));
        Assert.Equal("Bash", McpToolName.DisplayGroup("Bash"));
        // A name whose server segment is empty is rejected.
        Assert.False(McpToolName.TryGetServer("mcp__", out _));
    }

    [Fact]
    public void Source_label_is_the_product_name()
    {
        Assert.Equal("Claude Code", AgentSource.ClaudeCode.Label());
        Assert.Equal("Codex", AgentSource.Codex.Label());
    }
}
