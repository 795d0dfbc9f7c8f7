using System;
namespace ZenbeTro.Services.History;
/// <summary>One entry in the charge history.</summary>
internal sealed record ChargeEvent(
	DateTimeOffset Date,
	ChargeEventKind Kind,
	int BatteryLevel,
	int Target,
	bool LowPower,
	ChargeSessionStats? Session = null);
