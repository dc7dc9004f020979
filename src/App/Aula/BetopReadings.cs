/*
 * Immutable record structs that hold parsed battery and vibration values.
 */
namespace App.Aula;

internal readonly record struct BatteryReading(int Percent, byte RawBattery);

internal readonly record struct VibrationState(byte LeftMotorRaw, byte RightMotorRaw, double LeftMotor, double RightMotor);
