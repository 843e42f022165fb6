/*
 * An immutable help entry that pairs a title and detail text with a route.
 */
namespace DS4Windows;

internal sealed record NexusHelpTopic(string Title, string Detail, NexusHelpRoute Route);
