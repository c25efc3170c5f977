using System;
using System.Collections.Generic;

namespace ZalveRex.Services;

/// <summary>En belöningstyp med namn, sort, tröskel och eventuell produkt.</summary>
public sealed record RewardDto(Guid Id, string Name, string Kind, decimal Threshold, Guid? ProductId, string? ProductName, string Rule);

/// <summary>En gästs status mot en belöning.</summary>
public sealed record RewardStatusDto(Guid RewardId, string Name, string Kind, decimal Threshold, decimal Have, bool Ready, string Text);

/// <summary>Självservice-läget för en gäst: hans besök och var han står mot varje belöning.</summary>
public sealed record RegularDto(string Code, int Visits, decimal Spent, DateTimeOffset? FirstVisit, DateTimeOffset? LastVisit, int RewardsGiven, List<RewardStatusDto> Rewards);

/// <summary>En streckkod en gäst visar upp vid kassan ("öppna kortet"). Bara koden.</summary>
public sealed record BarCodeDto(string Code);

/// <summary>En person som kan arbeta vid en enhet — för "Slå på"-skärmen, med sina behörigheter.</summary>
public sealed record StaffPersonDto(Guid Id, string Name, string Role, bool MayCollectPayments, bool TakesHandovers, bool WaitsTables, bool Performs = false);
