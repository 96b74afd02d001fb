using System;
using Bravibex.Domain;

namespace Bravibex.App.ViewModels;

/// Model label → palette brush key: each family shades by version rank within its own
/// ramp; unmatched OpenAI labels take the darkest GPT shade, anything else the fallback.
internal static class ModelPalette
{
    private static readonly string[] OpusRamp = ["ModelOpus1Brush", "ModelOpus2Brush", "ModelOpus3Brush", "ModelOpus4Brush"];
    private static readonly string[] SonnetRamp = ["ModelSonnet1Brush", "ModelSonnet2Brush", "ModelSonnet3Brush", "ModelSonnet4Brush"];
    private static readonly string[] HaikuRamp = ["ModelHaiku1Brush", "ModelHaiku2Brush", "ModelHaiku3Brush"];
    private static readonly string[] FrontierRamp = ["ModelFrontier1Brush", "ModelFrontier2Brush", "ModelFrontier3Brush"];
    private static readonly string[] GptRamp = ["ModelGpt1Brush", "ModelGpt2Brush", "ModelGpt3Brush", "ModelGpt4Brush"];

    private const string FallbackBrush = "AgentOtherBrush";

    /// <summary>
    /// For example, "gpt-x" with no family match returns the darkest GPT shade, ModelGpt4Brush,
    /// instead of AgentOtherBrush.
    /// </summary>
    public static string BrushFor(string label) => ModelFamily.FamilyOf(label) switch
    {
        "Opus" => Step(OpusRamp, label),
        "Sonnet" => Step(SonnetRamp, label),
        "Haiku" => Step(HaikuRamp, label),
        "Frontier" => Step(FrontierRamp, label),
        "GPT" => Step(GptRamp, label),
        // an OpenAI label the family lookup doesn't match still takes the GPT hue
        // rather than the fallback
        _ when IsOpenAi(label) => GptRamp[^1],
        _ => FallbackBrush,
    };

    /// Version rank from `ModelFamily.VersionRankOf`, clamped to the ramp's last shade.
    private static string Step(string[] ramp, string label) =>
        ramp[Math.Min(ModelFamily.VersionRankOf(label), ramp.Length - 1)];

    /// <summary>
    /// Prefix test, case-insensitive: "O3-mini" matches, and so does any label that merely starts
    /// with "gpt".
    /// </summary>
    private static bool IsOpenAi(string label) =>
        label.StartsWith("gpt", StringComparison.OrdinalIgnoreCase)
        || label.StartsWith("o3", StringComparison.OrdinalIgnoreCase)
        || label.StartsWith("o4", StringComparison.OrdinalIgnoreCase);
}
