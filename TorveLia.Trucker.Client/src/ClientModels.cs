namespace TorveLia.Trucker.Client;

using System.Globalization;

internal sealed record ClientChatMessage(string Id, string Sender, string Message, string SentAt);

/// <summary>A garage service; the cost is in cents and the time in minutes.</summary>
internal sealed record GarageItem(string Id, string Name, long CostCents, int Minutes, string Description);

internal sealed record GarageSnapshot(string Status, GarageItem? RequiredRepair, IReadOnlyList<GarageItem> Services, long CashCents);

internal sealed class ClientPreferences
{
    /// <summary>Game-wide chat stays off until the player opts in.</summary>
    public bool PublicChatOptIn { get; set; }
    public bool ChatNotificationsMuted { get; set; }
}

/// <summary>A wait on the driver; FinishesAt is an ISO time, and PassCost the Passes that clear it.</summary>
internal sealed record ClientWait(string Id, string Type, string Description, string FinishesAt, int PassCost,
    int MinimumPasses, int PassStep, int MinutesPerPass, int PassesSpent);

/// <summary>A job on the board; money is in cents.</summary>
internal sealed record ClientJob(string Id, string Company, string Cargo, string Destination, int DistanceMiles,
    long PayCents, long CoverageCostCents, int ExperiencePoints, string Risk, string Weather)
{
    public override string ToString() =>
        $"{Cargo} to {Destination} for {Company}, {DistanceMiles} miles, pays ${(PayCents / 100m).ToString("N2", CultureInfo.InvariantCulture)}, {Risk} risk, {Weather} weather";
}

/// <summary>The server's state of the signed-in driver, applied to the form in one step.</summary>
internal sealed record LiveSnapshot(string Status, string Role, string TripSummary, bool SignedIn, bool HasActiveTrip,
    string? TripId, string? ArrivalAt, bool TripReady, bool LoadingStaffingRequired, ClientWait? Wait,
    int PassBalance, int RestWaivers, IReadOnlyList<ClientJob> Jobs, IReadOnlyList<string> Events, GarageSnapshot Garage);

internal sealed record WeeklyDealSnapshot(string Id, string Title, string Description, int PassCost, string EndsAt,
    bool Claimed, bool Available, string? UnavailableReason, int PassBalance, long SnapshotAt);

internal sealed record TripStatus(bool ArrivalReached, string Text);

internal static class ClientErrorReporter
{
    /// <summary>
    /// Keeps each exception's type and stack but never its message, which may carry account
    /// details.
    /// </summary>
    public static string FormatReport(string context, Exception error, DateTimeOffset at)
    {
        var report = new System.Text.StringBuilder($"{context} at {at.ToString("O", CultureInfo.InvariantCulture)}").AppendLine();
        for (Exception? current = error; current is not null; current = current.InnerException)
            report.AppendLine($"{current.GetType().FullName} (0x{current.HResult:X8})").AppendLine(current.StackTrace ?? "");
        return report.ToString();
    }
}

internal static class TruckerApiClient
{
    public static string FormatEventProgress(string kind, int currentValue, int targetValue, int personalValue, string unit, int compensationCoins)
    {
        var title = kind.Length == 0 ? "Event" : char.ToUpperInvariant(kind[0]) + kind.Substring(1);
        var text = string.Format(CultureInfo.InvariantCulture, "{0} progress: {1:N0} of {2:N0} {3}. Your contribution: {4:N0} {3}.", title, currentValue, targetValue, unit, personalValue);
        return compensationCoins > 0 ? text + string.Format(CultureInfo.InvariantCulture, " Compensation: {0:N0} coins.", compensationCoins) : text;
    }

    public static string FormatEventWindow(string status, string startsAt, string endsAt) =>
        $"{status}. Starts {LocalTime(startsAt)}. Ends {LocalTime(endsAt)}.";

    private static string LocalTime(string iso) =>
        DateTimeOffset.Parse(iso, CultureInfo.InvariantCulture).ToLocalTime().ToString("f", CultureInfo.InvariantCulture);
}
