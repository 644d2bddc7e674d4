/*
 * Data for toast notices: a timed copy notice and an async action button.
 */
namespace MelveLia.App.Vault;

public sealed record CopyNotice(
    string What,
    string Title,
    TimeSpan Ttl);

public sealed record NoticeAction(
    string Label,
    Func<Task> Run);
