/*
 * Lists extension IDs to allow and to block, optionally blocking unlisted ones.
 */
namespace CalnoDex.BrowserCore;

public sealed record ExtensionGovernanceRequest(
    IReadOnlyList<string> AllowIds,
    IReadOnlyList<string> BlockIds,
    bool BlockUnlisted = false);
