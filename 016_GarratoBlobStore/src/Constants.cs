/*
 * Shared string constants for the blob store, with HTTP header names in a nested class.
 */
namespace Garrato.BlobStore;

public class Constants
{
    public const string ZeroSizeHash = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
    
    public static class Headers
    {
        public const string CorrelationId = "X-Correlation-Id";
    }
}
