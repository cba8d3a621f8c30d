// Stand-in: .NET Framework 4.8 has no System.DateOnly and no served package supplies it.
// Only the type is given here, so that PanelKartKaydi (Types.cs) compiles for net48;
// on net10.0 the framework's own DateOnly is used and this file is not compiled.
namespace System;

public readonly record struct DateOnly(int Year, int Month, int Day);
