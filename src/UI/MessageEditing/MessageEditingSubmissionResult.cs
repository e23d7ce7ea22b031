/*
 * Reports the outcome of submitting a message edit: empty content, no network, unchanged, or
 * updated.
 */
namespace ZalreLia.UI.MessageEditing;

internal enum MessageEditingSubmissionResult
{
    EmptyContent,
    NetworkUnavailable,
    Unchanged,
    Updated
}
