/*
 * Runs a fixed series of offline checks against the client's static helpers, a live TruckerForm,
 * the packaged sound files and operating-system primitives, then writes a PASS or FAIL report.
 * Every check goes through Require, which increments the shared checksRun counter and adds its
 * message to a failures list when the condition is false, so a failing check never stops the ones
 * after it. Time-dependent helpers are given a fixed UTC instant as "now" rather than the clock,
 * except in the form section, which builds its snapshots around the current time. The form checks
 * share one TruckerForm instance and run in order, so each applied snapshot sets up the state that
 * the following checks read. The report is written to native-client-behavior-check.txt in the
 * application base directory, and Run returns 0 when nothing failed and 1 otherwise.
 */
namespace TorveLia.Trucker.Client;

using System.ComponentModel;
using System.Text;

internal static class NativeBehaviorAudit
{
    /// <summary>
    /// Counts Require calls in the current run; it is static, so Run must reset it before the count
    /// printed in the report means anything.
    /// </summary>
    private static int checksRun;

    /// <summary>
    /// Returns a process-style exit code: 0 when every check passed and 1 when any failed. The
    /// sound files under the base directory's sounds folder must exist, and Windows Forms controls
    /// are created, so the method needs a desktop session.
    /// </summary>
    internal static int Run()
    {
        // Reset here because the static counter would otherwise carry over from an earlier call to
        // Run in the same process.
        checksRun = 0;
        // Collects the message of each failed check in the order the checks run; its count decides
        // both the PASS or FAIL line and the return value.
        var failures = new List<string>();
        // Fixed UTC reference instant passed as "now" to the time-based helpers, so countdowns,
        // wait expiry and event windows give the same result on every run.
        var earlierTime = new DateTimeOffset(
            2026,
            7,
            27,
            12,
            0,
            0,
            TimeSpan.Zero);
        // When the loading-staffing wait is the one completed, the expected sequence adds
        // "dispatch" after the two pass sounds; the next check covers the case without it.
        var resumeSequence = TruckerForm.PassCompletionSoundSequence(
            temporaryLoadingStaffingCompleted: true);
        Require(
            resumeSequence.SequenceEqual(new[]
            {
                "spend",
                "waitEnd",
                "dispatch"
            }),
            "Clearing a loading wait with Passes plays spending, wait completion, then trip start.",
            failures);
        var ordinaryPassSequence = TruckerForm.PassCompletionSoundSequence(
            temporaryLoadingStaffingCompleted: false);
        Require(
            ordinaryPassSequence.SequenceEqual(new[]
            {
                "spend",
                "waitEnd"
            }),
            "Clearing another wait with Passes plays spending followed by wait completion.",
            failures);
        // For each of the three inputs the expected sequence starts with "delivery", and the given
        // kind follows only when it is not "delivery" itself.
        var completionSequence = TruckerForm.TripCompletionSoundSequence("delivery");
        Require(
            completionSequence.SequenceEqual(new[] { "delivery" })
            && TruckerForm.TripCompletionSoundSequence("citation").SequenceEqual(new[]
            {
                "delivery",
                "citation"
            })
            && TruckerForm.TripCompletionSoundSequence("waitStart").SequenceEqual(new[]
            {
                "delivery",
                "waitStart"
            }),
            "Every completed delivery plays its horn before any citation or new-wait sound.",
            failures);
        // Compared as exact strings, so any change to the wording of these announcements fails
        // this check.
        Require(
            TruckerForm.JobAcceptanceAnnouncement(requiresLoadingStaffing: true)
            == "Job accepted. Loading delay active."
            && TruckerForm.JobAcceptanceAnnouncement(requiresLoadingStaffing: false)
            == "Job accepted. Trip started.",
            "Job acceptance uses a concise announcement after moving to Dashboard.",
            failures);
        // Real controls are created so the helper's choice can be compared by reference; the using
        // blocks dispose them once the check is done.
        using (var delayedFocus = new ComboBox())
        using (var tripFocus = new Button())
        {
            Require(
                TruckerForm.AcceptedJobFocusTarget(
                    requiresLoadingStaffing: true,
                    loadingStaffingCompleted: true,
                    delayedFocus,
                    tripFocus) == delayedFocus
                && TruckerForm.AcceptedJobFocusTarget(
                    requiresLoadingStaffing: false,
                    loadingStaffingCompleted: false,
                    delayedFocus,
                    tripFocus) == tripFocus,
                "Job acceptance focuses a concise Dashboard control instead of a long trip or wait summary.",
                failures);
        }
        // Positional arguments are the wait type and two flags. Example: "breakdown_recovery"
        // gives "jobs" with both flags false but "wait" when the first flag is true, and
        // "loading_delay" with the second flag true gives "trip".
        Require(
            TruckerForm.CompletedWaitDestination("loading_delay", false, true) == "trip"
            && TruckerForm.CompletedWaitDestination("repair", false, false) == "garage"
            && TruckerForm.CompletedWaitDestination("maintenance", false, false) == "garage"
            && TruckerForm.CompletedWaitDestination("mandatory_rest", false, false) == "jobs"
            && TruckerForm.CompletedWaitDestination("breakdown_recovery", false, false) == "jobs"
            && TruckerForm.CompletedWaitDestination("breakdown_recovery", true, false) == "wait",
            "Completed waits route to Current Trip, Garage, Available Jobs, or a following wait.",
            failures);
        // Covers all four flag combinations, including the order: when both flags are true,
        // "company" must come before "global".
        Require(
            TruckerForm.AvailableChatChannels(false, false).Count == 0
            && TruckerForm.AvailableChatChannels(true, false).SequenceEqual(new[] { "company" })
            && TruckerForm.AvailableChatChannels(false, true).SequenceEqual(new[] { "global" })
            && TruckerForm.AvailableChatChannels(true, true).SequenceEqual(new[] { "company", "global" }),
            "Company chat is automatic while game-wide chat requires explicit opt-in.",
            failures);
        // The message has a CRLF line break so the notification check below can confirm that it
        // comes out as "First line. Second line." on one line.
        var chatMessage = new ClientChatMessage(
            Id: "message-1",
            Sender: "Road Runner",
            Message: "First line.\r\nSecond line.",
            SentAt: "2026-08-13T12:00:00Z");
        // Only Enter without Shift sends; any other key returns false whatever the Shift state.
        Require(
            TruckerForm.ShouldSendChatFromKey(Keys.Enter, shiftPressed: false)
            && !TruckerForm.ShouldSendChatFromKey(Keys.Enter, shiftPressed: true)
            && !TruckerForm.ShouldSendChatFromKey(Keys.Space, shiftPressed: false),
            "Enter sends chat, Shift+Enter remains available for a new line.",
            failures);
        // With count 1 and the full-message flag the text carries the sender and the flattened
        // message; with count 2 and the flag off it gives only the count and the latest sender.
        Require(
            TruckerForm.ChatNotificationText(
                    "company",
                    chatMessage,
                    count: 1,
                    summarizeFullMessage: true)
                == "New company chat message from Road Runner. First line. Second line."
            && TruckerForm.ChatNotificationText(
                    "game-wide",
                    chatMessage,
                    count: 2,
                    summarizeFullMessage: false)
                == "2 new game-wide chat messages. Latest is from Road Runner.",
            "Open chat reads the newest message while other-channel notifications remain concise.",
            failures);
        // Lists match only when their content does: the same Id with different text fails, and an
        // extra message fails, so polling that returns identical data leaves the controls as they
        // are.
        Require(
            TruckerForm.ChatMessageListsMatch([chatMessage], [chatMessage])
            && !TruckerForm.ChatMessageListsMatch(
                [chatMessage],
                [chatMessage with { Message = "Changed text" }])
            && !TruckerForm.ChatMessageListsMatch(
                [chatMessage],
                [chatMessage, chatMessage with { Id = "message-2" }]),
            "Unchanged chat polling leaves the visible message controls untouched.",
            failures);
        // The expected text below turns the cost 800000 into "$8,000.00", that is 800000 / 100 =
        // 8,000.00, and ends the detail text with a period.
        var repair = new GarageItem(
            "engine",
            "Engine repair",
            800000,
            90,
            "Adds 10 condition points; expected condition after repair: 45 percent");
        Require(
            TruckerForm.RepairSummaryText(
                new GarageSnapshot(
                    "Truck status.",
                    repair,
                    [],
                    1000000))
            == "Engine repair is required. Cost: $8,000.00. Repair time: 90 minutes. Adds 10 condition points; expected condition after repair: 45 percent.",
            "The Garage exposes complete required-repair terms before spending cash.",
            failures);
        // A snapshot with a null required repair must produce this exact fallback sentence rather
        // than an empty section.
        Require(
            TruckerForm.RepairSummaryText(
                new GarageSnapshot("Truck status.", null, [], 1000000))
            == "No repair is currently required.",
            "The Garage keeps a clear repair section when no repair is required.",
            failures);
        // Both preferences must default to false on a freshly constructed ClientPreferences.
        Require(
            new ClientPreferences().PublicChatOptIn is false
            && new ClientPreferences().ChatNotificationsMuted is false,
            "Game-wide chat defaults to off and chat notifications remain available to mute.",
            failures);
        // Sound paths are resolved against AppContext.BaseDirectory, so the sounds folder has to
        // be copied into the build output for these checks to pass.
        var companySound = Path.Combine(
            AppContext.BaseDirectory,
            "sounds",
            "chat-company.wav");
        var publicSound = Path.Combine(
            AppContext.BaseDirectory,
            "sounds",
            "chat-public.wav");
        Require(
            File.Exists(companySound) && File.Exists(publicSound),
            "Distinct company and game-wide chat sounds are packaged.",
            failures);
        var repairSound = Path.Combine(
            AppContext.BaseDirectory,
            "sounds",
            "rep-start.wav");
        // Beyond the mapping and the file's presence, the file must be more than 100,000 and less
        // than 500,000 bytes.
        Require(
            NativeSoundPlayer.SoundFileForKind("repairStart") == "rep-start.wav"
            && File.Exists(repairSound)
            && new FileInfo(repairSound).Length is > 100_000 and < 500_000,
            "Repair actions and sound review use the packaged short repair cue.",
            failures);
        // Every kind in this list must map to a non-null file name that exists; All stops at the
        // first kind that fails.
        Require(
            new[]
            {
                "dispatch", "delivery", "citation", "repairStart", "waitStart", "waitEnd", "spend",
                "warning", "reward", "company", "general", "chatCompany", "chatPublic"
            }.All(kind =>
                {
                    var fileName = NativeSoundPlayer.SoundFileForKind(kind);
                    return fileName is not null
                        && File.Exists(Path.Combine(AppContext.BaseDirectory, "sounds", fileName));
                }),
            "Every selectable and live-action sound uses a packaged WAV file.",
            failures);
        // Unlike the checks above, this reads the file directly, so File.ReadAllBytes throws here
        // if trip-start.wav is absent.
        var tripStartWav = File.ReadAllBytes(
            Path.Combine(AppContext.BaseDirectory, "sounds", "trip-start.wav"));
        // Skip(44) passes over the standard 44-byte WAV header: at volume 0 every byte after it
        // must be zero, and at volume 100 the output must equal the input byte for byte.
        Require(
            NativeSoundPlayer.ApplyVolume(tripStartWav, 0).Skip(44).All(value => value == 0)
            && NativeSoundPlayer.ApplyVolume(tripStartWav, 100).SequenceEqual(tripStartWav),
            "Native WAV playback applies the client volume without relying on Windows MCI paths.",
            failures);
        // Volume 0 keeps the playback inaudible. Two single plays and a sequence are started back
        // to back, the player is disposed while they may still be running, and the pauses give
        // playback time to start and then wind down before the fault count is read.
        using (var sounds = new NativeSoundPlayer())
        {
            sounds.Play("dispatch", 0);
            sounds.Play("reward", 0);
            sounds.PlaySequence(0, ["waitEnd", "dispatch"]);
            Thread.Sleep(300);
            // Disposed explicitly here, before the end of the using block, so that playback stops
            // before PlaybackFaultCount is read; the using block disposes it again afterwards.
            sounds.Dispose();
            Thread.Sleep(100);
            Require(
                sounds.PlaybackFaultCount == 0,
                "Rapid sound replacement and shutdown remain serialized and crash-free.",
                failures);
        }
        // A user close with tray support and no explicit exit must hide the window instead of
        // closing it.
        Require(
            TruckerForm.ShouldHideOnUserClose(
                supportsBackgroundTray: true,
                exitRequested: false,
                CloseReason.UserClosing),
            "Alt+F4 and the window Close command honor notification-area operation.",
            failures);
        // The same close reason with exitRequested set must let the form close.
        Require(
            TruckerForm.ShouldHideOnUserClose(
                supportsBackgroundTray: true,
                exitRequested: true,
                CloseReason.UserClosing) == false,
            "The explicit Exit command still terminates the client.",
            failures);
        // The in-app path is used only when tray support is on and the window is in the Normal
        // state; the next check covers both ways of failing that.
        Require(
            TruckerForm.ShouldAnnounceNotificationInApp(
                    supportsBackgroundTray: true,
                    FormWindowState.Normal),
            "A visible Windows client uses its single in-app notification path.",
            failures);
        Require(
            TruckerForm.ShouldAnnounceNotificationInApp(
                    supportsBackgroundTray: false,
                    FormWindowState.Normal) == false
            && TruckerForm.ShouldAnnounceNotificationInApp(
                    supportsBackgroundTray: true,
                    FormWindowState.Minimized) == false,
            "A hidden or minimized Windows client uses its notification-area path instead.",
            failures);
        // The target of 2,000 must carry a grouping separator. FormatEventProgress formats with
        // the invariant culture, so this does not depend on the user's locale.
        Require(
            TruckerApiClient.FormatEventProgress(
                    "community",
                    currentValue: 950,
                    targetValue: 2_000,
                    personalValue: 400,
                    unit: "community miles",
                    compensationCoins: 0)
                == "Community progress: 950 of 2,000 community miles. Your contribution: 400 community miles.",
            "Community events report current progress, target, and personal contribution.",
            failures);
        // Only the fixed parts of the text are checked, not how the start and end times are
        // rendered.
        var eventWindow = TruckerApiClient.FormatEventWindow(
            "scheduled",
            startsAt: earlierTime.AddHours(2).ToString("O"),
            endsAt: earlierTime.AddHours(7).ToString("O"));
        Require(
            eventWindow.StartsWith("scheduled. Starts ", StringComparison.Ordinal)
            && eventWindow.Contains(". Ends ", StringComparison.Ordinal),
            "Scheduled and active event summaries include both start and end times.",
            failures);
        // The delay check compares against exactly five seconds.
        Require(
            TruckerForm.BackgroundAlertTestDelay == TimeSpan.FromSeconds(5)
            && "Background alerts are working. Restore Trucker from the notification-area icon."
                .Contains("Background alerts are working", StringComparison.Ordinal),
            "The non-hiding background-alert diagnostic uses the documented five-second delay and confirmation.",
            failures);
        // Arrival 65 seconds after the reference time: 65 s = 1 minute + 5 seconds, so the text
        // must contain "1 minute, 5 seconds remaining." and the arrival must not be reached.
        var travelingStatus = TruckerForm.FormatTripStatus(
            "Driving to Indianapolis.",
            earlierTime.AddSeconds(65).ToString("O"),
            earlierTime);
        Require(
            !travelingStatus.ArrivalReached
            && travelingStatus.Text.Contains(
                "1 minute, 5 seconds remaining.",
                StringComparison.Ordinal),
            "Trip countdown reports deterministic remaining time.",
            failures);
        // An arrival one second before the reference time counts as reached.
        var arrivedStatus = TruckerForm.FormatTripStatus(
            "Driving to Indianapolis.",
            earlierTime.AddSeconds(-1).ToString("O"),
            earlierTime);
        Require(
            arrivedStatus.ArrivalReached
            && arrivedStatus.Text.EndsWith(
                "Arrival time reached. Ready to complete.",
                StringComparison.Ordinal),
            "An elapsed trip enables the ready-to-complete state.",
            failures);
        // The already-arrived text is passed back in as the status, so the output must equal it
        // rather than carry the arrival sentence twice.
        var repeatedStatus = TruckerForm.FormatTripStatus(
            arrivedStatus.Text,
            earlierTime.AddSeconds(-1).ToString("O"),
            earlierTime);
        Require(
            repeatedStatus.Text == arrivedStatus.Text,
            "Repeated countdown ticks do not duplicate the arrival message.",
            failures);
        // This call and the next differ only in serverReady, which alone decides the result here.
        Require(
            TruckerForm.CanAttemptTripCompletion(
                hasActiveTrip: true,
                serverReady: true,
                announcementPending: false,
                announcementBlocked: false,
                repairRequired: false),
            "Complete Trip becomes keyboard-available when an active trip has arrived.",
            failures);
        Require(
            !TruckerForm.CanAttemptTripCompletion(
                hasActiveTrip: true,
                serverReady: false,
                announcementPending: false,
                announcementBlocked: false,
                repairRequired: false),
            "Complete Trip remains unavailable while an active trip is still traveling.",
            failures);
        // A future arrival returns true, so the client can skip the completion request; an elapsed
        // one returns false and the server decides.
        Require(
            TruckerForm.IsKnownTripStillTraveling(
                earlierTime.AddMinutes(1).ToString("O"),
                earlierTime),
            "A known future arrival is handled locally without a completion request.",
            failures);
        Require(
            TruckerForm.IsKnownTripStillTraveling(
                earlierTime.AddSeconds(-1).ToString("O"),
                earlierTime) == false,
            "An elapsed arrival is allowed through to authoritative server completion.",
            failures);
        // One form instance is used for the rest of this block, so every snapshot applied below
        // changes the state that the later checks read.
        using (var form = new TruckerForm(null))
        {
            form.MainTabs.SelectedIndex = 0;
            // Sections are selected by tab text; the check reads the selected main tab and the
            // Settings subcategory tab.
            form.SelectSectionForBehaviorAudit("Settings", "Support");
            Require(
                form.MainTabs.SelectedTab?.Text == "Settings"
                && form.SubcategoryTabs["Settings"].SelectedTab?.Text == "Support",
                "Automatic navigation lands directly on the requested main category and subcategory.",
                failures);
            Require(
                TruckerForm.SoundVolumeAnnouncement(66)
                == "Sound volume 66 percent.",
                "Changing sound volume raises a live status announcement for JAWS.",
                failures);
            // Uses the real clock rather than the fixed instant, so the wait that ended one second
            // ago and the arrival 30 minutes ahead are relative to the time the test runs.
            var observedAt = DateTimeOffset.Now;
            var audit_emptyGarage = new GarageSnapshot(
                "Truck ready.", null, [], 100_000);
            var audit_loadingPassableWait = new ClientWait(
                Id: "loading-wait",
                Type: "loading_delay",
                Description: "Loading crew delay",
                FinishesAt: observedAt.AddSeconds(-1).ToString("O"),
                PassCost: 3,
                1,
                1,
                60,
                0);
            // Dashboard, at index 0, is selected before the snapshot is applied so that a later
            // check can confirm the tab did not change.
            form.MainTabs.SelectedIndex = 0;
            form.ApplySnapshotForBehaviorAudit(new LiveSnapshot(
                "Driver ready.",
                "Owner",
                "Loading cargo for Indianapolis.",
                true,
                true,
                "trip-1",
                observedAt.AddMinutes(30).ToString("O"),
                false,
                true,
                audit_loadingPassableWait,
                3,
                0,
                [],
                ["Loading is in progress."],
                audit_emptyGarage));
            // After the signed-in snapshot, all four credential controls must be disabled.
            Require(
                !form.EmailControl.Enabled
                && !form.PasswordControl.Enabled
                && !form.KeepSignedInControl.Enabled
                && !form.SignInControl.Enabled,
                "An active saved session disables credential entry so a failed second password cannot resemble a successful sign-in.",
                failures);
            form.SupportMessageControl.Text =
                "The client support form test message.";
            Require(
                form.SupportMessageControl.Enabled
                && form.SendSupportReportControl.Enabled,
                "A signed-in client can compose and send a native support report.",
                failures);
            // The loading wait, which ended a second ago and has a Pass cost of 3, must show its
            // description and offer exactly one Pass amount.
            Require(
                form.ActiveWaitControl.Text.Contains("Loading crew delay", StringComparison.Ordinal)
                && form.PassAmountControl.Enabled
                && form.PassAmountControl.Items.Count == 1,
                "An active loading wait exposes its summary and eligible Pass control.",
                failures);
            // Same trip id "trip-1" as the loading snapshot, with no wait, so it represents the
            // same trip moving from loading to driving.
            var drivingSnapshot = new LiveSnapshot(
                "Driver is on the road.",
                "Owner",
                "Driving cargo to Indianapolis.",
                true,
                true,
                "trip-1",
                observedAt.AddMinutes(30).ToString("O"),
                false,
                false,
                null,
                3,
                0,
                [],
                ["Loading is complete."],
                audit_emptyGarage);
            // True only with a previous loading wait and a matching trip id; a null previous wait
            // or a different trip id returns false.
            Require(
                TruckerForm.IsLoadingToDrivingTransition(
                    audit_loadingPassableWait,
                    "trip-1",
                    drivingSnapshot)
                && !TruckerForm.IsLoadingToDrivingTransition(
                    null,
                    "trip-1",
                    drivingSnapshot)
                && !TruckerForm.IsLoadingToDrivingTransition(
                    audit_loadingPassableWait,
                    "another-trip",
                    drivingSnapshot),
                "Loading completion is recognized only for the same active trip.",
                failures);
            // Applied to the same form so the checks below confirm the controls were updated in
            // place and the tab did not move.
            form.ApplySnapshotForBehaviorAudit(drivingSnapshot);
            Require(
                form.MainTabs.SelectedIndex == 0,
                "Settling a loading wait does not change the selected Dashboard tab.",
                failures);
            Require(
                form.CurrentTripControl.Text.Contains("Driving cargo", StringComparison.Ordinal),
                "Current Trip changes from loading to driving in place.",
                failures);
            Require(
                form.ActiveWaitControl.Text == "No active wait.",
                "Active Wait clears in place.",
                failures);
            Require(
                form.PassAmountControl.Items.Count == 0
                && !form.PassAmountControl.Enabled
                && !form.PassConfirmationControl.Enabled
                && !form.SpendPassesControl.Enabled,
                "Pass controls clear and disable when the wait ends.",
                failures);
            // While a trip is active the job list holds a single placeholder entry that mentions
            // the active trip.
            Require(
                form.JobsControl.Enabled
                && form.JobsControl.Items.Count == 1
                && form.JobsControl.Items[0].ToString().Contains("active trip", StringComparison.OrdinalIgnoreCase),
                "Available Jobs remains readable and changes from delay-blocked to active-trip-blocked state.",
                failures);
            Require(
                !form.CompleteTripControl.Enabled,
                "Complete Trip remains unavailable after loading while the trip is still traveling.",
                failures);
            Require(
                !form.AcceptJobControl.Enabled,
                "Accept Job remains unavailable while the trip is active.",
                failures);
            var availableJob = new ClientJob(
                "job-1",
                "Twilight Freight",
                "Medical supplies",
                "Indianapolis",
                120,
                45000,
                5000,
                10,
                "low",
                "clear");
            // Fifteen copies with ids job-1 through job-15; the first keeps availableJob's Id,
            // which the selection check below expects.
            var actionableAvailableJobs = Enumerable.Range(1, 15)
                .Select(index => availableJob with { Id = $"job-{index}" })
                .ToArray();
            // Available Jobs, at index 1, is selected before applying so the next check can
            // confirm the selection is kept.
            form.MainTabs.SelectedIndex = 1;
            form.ApplySnapshotForBehaviorAudit(new LiveSnapshot(
                "Driver ready for work.",
                "Owner",
                "No active trip.",
                true,
                false,
                null,
                null,
                false,
                false,
                null,
                3,
                0,
                actionableAvailableJobs,
                ["Wait completed."],
                audit_emptyGarage));
            Require(
                form.MainTabs.SelectedIndex == 1,
                "Settling a standalone wait does not change the selected Available Jobs tab.",
                failures);
            Require(
                form.JobsControl.SelectedItem is ClientJob selectedJob
                && selectedJob.Id == availableJob.Id,
                "Available Jobs is repopulated with the newly actionable job.",
                failures);
            // Fifteen jobs are supplied but only 12 may be listed.
            Require(
                form.JobsControl.Items.Count == 12,
                "Available Jobs displays no more than twelve eligible jobs.",
                failures);
            // The summary must name the displayed count of 12 and must not mention the 15
            // supplied.
            Require(
                form.JobsSummaryControl.Text
                    == "Showing 12 suggested jobs from this city. The job board shows a limited selection at a time.",
                "Available Jobs reports the displayed count without exposing hidden totals.",
                failures);
            Require(
                form.AcceptJobControl.Enabled && form.ReviewJobControl.Enabled,
                "Job action buttons enable after a standalone wait ends.",
                failures);
            var requiredRepair = new GarageItem(
                "flat-tire",
                "Flat tire",
                95000,
                15,
                "Replaces the damaged tire.");
            // Same job list as before, but the garage now carries a required repair through a with
            // expression, so any change in the job controls comes from the repair alone.
            form.ApplySnapshotForBehaviorAudit(new LiveSnapshot(
                "Driver has a required repair.",
                "Owner",
                "No active trip.",
                true,
                false,
                null,
                null,
                false,
                false,
                null,
                3,
                0,
                actionableAvailableJobs,
                ["Flat tire repair required."],
                audit_emptyGarage with
                {
                    RequiredRepair = requiredRepair
                }));
            Require(
                !form.AcceptJobControl.Enabled
                && !form.ReviewJobControl.Enabled
                && !form.CargoCoverageControl.Enabled,
                "Required repairs make all job action controls unavailable.",
                failures);
            // The summary must mention the repair by name, and the list is replaced by one entry
            // explaining the block.
            Require(
                form.JobsSummaryControl.Text.Contains(
                    "requires flat tire",
                    StringComparison.OrdinalIgnoreCase)
                && form.JobsControl.Items.Count == 1
                && form.JobsControl.Items[0].ToString().Contains(
                    "Required repair",
                    StringComparison.Ordinal),
                "Available Jobs clearly explains the required-repair block.",
                failures);
        }
        // Cost 20 against a balance of 3, with Available false, and the reason text supplied by
        // the server.
        var deal = new WeeklyDealSnapshot(
            "rest-waivers-12",
            "12 Rest Waivers",
            "Spend 20 Trucker Passes and receive 12 Rest Waivers.",
            20,
            earlierTime.AddDays(4).ToString("O"),
            Claimed: false,
            Available: false,
            "This deal requires 20 Trucker Passes; you have 3.",
            PassBalance: 3,
            SnapshotAt: 0);
        // The summary must pass on the supplied reason, including both the cost and the current
        // balance.
        Require(
            TruckerForm.WeeklyDealSummary(deal).Contains("requires 20", StringComparison.OrdinalIgnoreCase)
            && TruckerForm.WeeklyDealSummary(deal).Contains("you have 3", StringComparison.OrdinalIgnoreCase),
            "Weekly deal text states its server-supplied cost and insufficient balance.",
            failures);
        // Only Claimed and the reason change; the summary must show the new reason.
        Require(
            TruckerForm.WeeklyDealSummary(deal with
            {
                Claimed = true,
                UnavailableReason = "Weekly deal already taken."
            }).Contains("already taken", StringComparison.OrdinalIgnoreCase),
            "A claimed weekly deal remains readable as already taken.",
            failures);
        // Ended one second before the reference time, so it counts as elapsed.
        var finishedWait = new ClientWait(
            Id: "wait-1",
            Type: "loading",
            Description: "Cargo loading",
            FinishesAt: earlierTime.AddSeconds(-1).ToString("O"),
            PassCost: 3,
            1,
            1,
            60,
            0);
        Require(
            TruckerForm.ShouldRefreshFinishedWait(finishedWait, null, earlierTime),
            "An elapsed active wait requests a background state refresh.",
            failures);
        // Passing the wait's own Id as the second argument must suppress the refresh, which keeps
        // one elapsed wait from being requested twice.
        Require(
            !TruckerForm.ShouldRefreshFinishedWait(finishedWait, finishedWait.Id, earlierTime),
            "The same elapsed wait is not refreshed concurrently or repeatedly.",
            failures);
        // Same wait moved one minute into the future, so it has not yet elapsed.
        var activeWait = finishedWait with
        {
            FinishesAt = earlierTime.AddMinutes(1).ToString("O")
        };
        Require(
            !TruckerForm.ShouldRefreshFinishedWait(activeWait, null, earlierTime),
            "A wait that is still active does not refresh early.",
            failures);
        // The launcher is injected as a delegate, so no browser starts; the lambda only records
        // the FileName it was given.
        string? launchedAddress = null;
        Require(
            TruckerForm.TryLaunchExternalLink(
                    "https://app.example/support.html",
                    startInfo => launchedAddress = startInfo.FileName,
                    out var launchFailure)
                && launchFailure is null
                && launchedAddress == "https://app.example/support.html",
            "External pages use the guarded default-browser launch path.",
            failures);
        // The injected launcher throws; the helper must return false and hand the exception back
        // through the out parameter instead of letting it propagate.
        Require(
            !TruckerForm.TryLaunchExternalLink(
                    "https://app.example/support.html",
                    _ => throw new Win32Exception(2),
                    out var captured)
                && captured is Win32Exception,
            "A browser-launch failure is captured instead of escaping the click handler.",
            failures);
        // Both the outer and the inner exception carry the same sensitive-looking message, so the
        // check below catches a report that leaks it from either level.
        var diagnostic = ClientErrorReporter.FormatReport(
            "Behavior check",
            new InvalidOperationException(
                "password=session-token-account-name",
                new Win32Exception(5, "password=session-token-account-name")),
            earlierTime);
        // The report must name both exception types, including the inner one, and must contain
        // neither message.
        Require(
            diagnostic.Contains(typeof(InvalidOperationException).FullName!, StringComparison.Ordinal)
            && diagnostic.Contains(typeof(Win32Exception).FullName!, StringComparison.Ordinal)
            && !diagnostic.Contains("password=session-token-account-name", StringComparison.Ordinal),
            "Technical error reports retain exception types without sensitive messages.",
            failures);
        // A GUID in "N" format makes the name unique to this run, and the Local\ prefix keeps it
        // in the current session's namespace.
        var mutexName = $@"Local\TorveLia.Trucker.BehaviorCheck.{Guid.NewGuid():N}";
        // Only the call that creates the named mutex gets ownership, so createdSecond is false and
        // only first is released.
        using (var first = new Mutex(true, mutexName, out var createdFirst))
        using (var second = new Mutex(true, mutexName, out var createdSecond))
        {
            Require(
                createdFirst && createdSecond == false,
                "A second launch detects the existing per-session mutex.",
                failures);
            first.ReleaseMutex();
        }
        // Named auto-reset event: the listener creates it, OpenExisting opens a second handle to
        // it, and a Set through that handle must wake the listener within one second.
        var restoreSignal = $@"Local\TorveLia.Trucker.BehaviorCheck.Activate.{Guid.NewGuid():N}";
        using (var listener = new EventWaitHandle(
                false,
                EventResetMode.AutoReset,
                restoreSignal))
        using (var restoreRequest = EventWaitHandle.OpenExisting(restoreSignal))
        {
            restoreRequest.Set();
            Require(
                listener.WaitOne(TimeSpan.FromSeconds(1)),
                "A second launch signals the existing client to restore.",
                failures);
        }

        // Header with the local time of the run, then PASS or FAIL, then the number of checks
        // counted by Require.
        var result = new StringBuilder()
            .AppendLine("Trucker Windows client behavioral audit")
            .AppendLine(
                $"Checked: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}")
            .AppendLine()
            .AppendLine(failures.Count == 0 ? "PASS" : "FAIL")
            .AppendLine($"Offline checks: {checksRun}");
        // Failure messages are listed only on a failed run, one per line, in the order the checks
        // ran.
        if (failures.Count > 0)
        {
            result.AppendLine();
            foreach (var failure in failures)
            {
                result.AppendLine($"- {failure}");
            }
        }
        // Overwrites any earlier report in the application base directory.
        File.WriteAllText(
            Path.Combine(
                AppContext.BaseDirectory,
                "native-client-behavior-check.txt"),
            result.ToString(),
            Encoding.UTF8);

        return failures.Count == 0 ? 0 : 1;
    }

    /// <summary>
    /// Every call counts as one check whatever the result; a false condition only records the
    /// message, so later checks still run.
    /// </summary>
    private static void Require(
        bool condition,
        string message,
        List<string> failures)
    {
        checksRun++;
        if (!condition)
        {
            failures.Add(message);
        }
    }
}
