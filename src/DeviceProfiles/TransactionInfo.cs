/*
 * Immutable name-and-byte pair returned by ProductCatalog lookups; a default instance has a null
 * Name and byte 0.
 */
namespace DeviceProfiles;

internal readonly struct TransactionInfo {
    private readonly string _name;
    private readonly byte _transactionId;

    public TransactionInfo(string name, byte transactionId) {
        _name = name;
        _transactionId = transactionId;
    }

    public string Name => _name;

    public byte TransactionId => _transactionId;
}
