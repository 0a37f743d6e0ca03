using System;
using System.Linq;
using ALLELIN.Core.Install;

namespace ALLELIN.Core;

/// <summary>
/// How the game folder is got ready before the game is let through — the pure half of
/// <see cref="GameSetupFlow"/>, so every front-end makes the same decisions through this one place.
/// </summary>
public static class GameReadiness
{
    /// <summary>
    /// Why the next start will need setup, out of what is on disk right now. A folder that is
    /// not ours means Install; ours but the game files will not resolve means Update; fine means None.
    /// </summary>
    public static SetupNeed Need(string allelinDir,
                                 System.Func<string, bool>? isOwnFolder = null,
                                 System.Func<string, bool>? hasGame = null)
    {
        // The probes are injectable so the decision can be exercised without a real folder; null
        // means the production check.
        isOwnFolder ??= ALLELIN.Core.Install.OwnFolder.IsOwnFolder;
        hasGame ??= GameFiles.HasGame;
        // Ownership is tested before the game files: a foreign folder is never reported as merely
        // needing an update.
        if (string.IsNullOrWhiteSpace(allelinDir) || !isOwnFolder(allelinDir)) return SetupNeed.Install;
        if (!hasGame(allelinDir)) return SetupNeed.Update;
        return SetupNeed.None;
    }

    /// <summary>
    /// Which reason the status line keeps: a probe that finds something wins; with `sticky`, a
    /// probe that finds nothing keeps the current reason (Update when there was none).
    /// </summary>
    public static SetupNeed Keep(SetupNeed current, SetupNeed probed, bool sticky)
    {
        if (probed != SetupNeed.None) return probed;
        if (!sticky) return SetupNeed.None;
        // Sticky with no prior reason still reports Update, so a status line that once needed
        // setup never drops to None on a clean probe alone.
        return current != SetupNeed.None ? current : SetupNeed.Update;
    }

    /// <summary>
    /// The folder-repair step's outcome (the Play button's repair step).
    /// </summary>
    public static SetupNeed FromPrepare(PrepareResult r) => r switch
    {
        PrepareResult.NeedSetup => SetupNeed.Install,
        PrepareResult.Broken or PrepareResult.PackGap => SetupNeed.Update,
        _ => SetupNeed.None,
    };

    /// <summary>
    /// Why the repair should not start now, as a message key, `null` when it may.
    /// </summary>
    public static string? RepairBlock(CheckReport rep, bool gameRunning,
                                      System.Func<string, bool>? canUse = null)
    {
        canUse ??= ALLELIN.Core.Install.OwnFolder.CanUse;
        // The order sets which message wins when several apply; a running game is reported before
        // anything about the report itself.
        if (gameRunning) return "errRepairBusy";
        if (rep == null) return "errCheck";
        // Nothing fixable means the folder cannot be rebuilt from here, so the player is sent to
        // reinstall.
        if (rep.FixCount == 0) return "errReinstall";
        if (!rep.EnoughSpace) return "errSpace";
        // A folder this launcher may not use is never written into.
        if (rep.Folder != null && !canUse(rep.Folder.Root)) return "errNotOwn";
        return null;
    }

    /// <summary>
    /// The missing or changed items outside the chat group — the problems the folder repair is for.
    /// </summary>
    public static int FolderProblems(CheckReport rep)
        => rep == null ? 0
            : rep.Items.Count(i => i.Group != "chat" && (i.State == ItemState.Missing || i.State == ItemState.Bad));

    /// <summary>
    /// Whether a missing or changed item outside the chat group cannot be repaired here — the
    /// same split <see cref="FolderProblems"/> keeps.
    /// </summary>
    public static bool FolderUnrepairable(CheckReport rep)
        => rep != null && rep.Items.Any(i => i.Group != "chat"
                                             && (i.State == ItemState.Missing || i.State == ItemState.Bad)
                                             && !i.Repairable);

    /// <summary>
    /// Message key of a <see cref="SetupOutcome"/>; null = no message. One table both front-ends
    /// use.
    /// </summary>
    public static string? ErrorKey(SetupOutcome o) => o switch
    {
        SetupOutcome.GameRunning => "errRepairBusy",
        SetupOutcome.NoSource => "errReinstall",
        SetupOutcome.NoSpace => "errSpace",
        SetupOutcome.NotOwn => "errNotOwn",
        SetupOutcome.Failed => "errRepair",
        SetupOutcome.CheckFailed => "errCheck",
        _ => null,
    };

    /// <summary>
    /// The inverse of <see cref="RepairBlock"/>; any other key maps to
    /// <see cref="SetupOutcome.CheckFailed"/>.
    /// </summary>
    public static SetupOutcome FromBlockKey(string key) => key switch
    {
        "errRepairBusy" => SetupOutcome.GameRunning,
        "errReinstall" => SetupOutcome.NoSource,
        "errSpace" => SetupOutcome.NoSpace,
        "errNotOwn" => SetupOutcome.NotOwn,
        _ => SetupOutcome.CheckFailed,
    };

    /// <summary>
    /// Maps a phase's own percentage onto the whole step: verify is 0–25, install 25–95 and
    /// the re-check 95–100. NaN counts as 0.
    /// </summary>
    public static double Overall(SetupPhase phase, double phasePct)
    {
        // Example: Install at 50 becomes 25 + 70 × 0.5 = 60; a phase value of 150 is clamped to
        // 100 and gives 95 for Install.
        phasePct = Math.Clamp(double.IsNaN(phasePct) ? 0 : phasePct, 0, 100) / 100;
        return phase switch
        {
            SetupPhase.Verify => 25 * phasePct,
            SetupPhase.Install => 25 + 70 * phasePct,
            _ => 95 + 5 * phasePct,
        };
    }
}

public enum SetupNeed { None, Install, Update }
