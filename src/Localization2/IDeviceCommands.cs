/*
 * Lists, reads, writes and deletes string values addressed by scope and name; a read may return
 * null.
 */
using System.Collections.Generic;

#nullable enable

namespace Localization2;

public interface IDeviceCommands
{
    IReadOnlyList<string> ListNames(string scope);

    string? ReadValue(string scope, string name);

    void WriteValue(string scope, string name, string value);

    void DeleteValue(string scope, string name);
}
