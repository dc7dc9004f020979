namespace App.Aula;

/// <summary>
/// Một mẫu battery thô. Hợp lệ khi <c>Percent</c> ∈ [0..100] VÀ <c>Sleeping</c> == false.
/// <c>Charging</c> = chip đang charge.
/// </summary>
internal readonly record struct PowerSample(int Percent, bool Charging, bool Sleeping = false);
