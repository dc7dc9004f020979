/*
 * Four outcome codes, with Ok as zero and so the default.
 */
#nullable enable

namespace App.Aula;

internal enum StatusCode
{
    Ok = 0,
    Pending = 1,
    Timeout = 2,
    Failed = 3
}
