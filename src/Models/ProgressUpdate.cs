/*
 * Pairs a progress fraction with the label shown beside it.
 */
namespace AiVideoCutty.Models;

public sealed record ProgressUpdate(double Fraction, string Label);
