/*
 * Holds a decoded binding: model, connection and contradiction flags, and a signature.
 */
using Devices;

namespace App.Codecs;

internal sealed record BindingResult(KeyBinding? Model, bool Connected, bool Contradiction, string Signature);
