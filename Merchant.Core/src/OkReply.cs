/*
 * Reply shape holding a single boolean Ok flag and nothing else.
 */
namespace Merchant.Core;

public sealed class OkReply { public bool Ok { get; set; } }
