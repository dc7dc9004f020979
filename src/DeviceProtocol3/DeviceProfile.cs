/*
 * Immutable per-model record of identifiers and report ids and lengths; Feature defaults to false.
 */
namespace DeviceProtocol3;

internal sealed record DeviceProfile(int Pid, string ModelKey, string Name, DeviceClass Kind, uint Usage, int Interface, byte OutputId, int OutputLength, byte InputId, int InputLength, bool Feature = false);
