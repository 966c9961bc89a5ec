/*
 * Holds one parsed request, with OperationId null only for status.
 */
namespace CalnoDex.SigningHost;

public sealed record NativeRequest(Guid RequestId, string Method, Guid? OperationId);
