/*
 * Bundles a key, subject and prompt into one record compared by value.
 */
namespace Obdevel.Platform.AI;

internal sealed record AIEmailContext(string Key, string Subject, string Prompt);
