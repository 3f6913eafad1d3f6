/*
 * An offer id together with the files and directories it contains.
 */
using Remote.Shared.Protocol;

namespace Remote.Sync;

public sealed record RemoteOffer(long Id, IReadOnlyList<FileItem> Items);
