/*
 * Pairs a filter option's identifier with its displayed text.
 */
namespace Plugin.Platform.Variable.ViewModels;

public sealed record SelectionFilterOption(string Id, string DisplayName);
