using System;
using System.Threading;
using System.Threading.Tasks;

namespace ALLELIN.Core;

/// <summary>
/// What the window should say by the time the step is over.
/// </summary>
public enum SetupOutcome
{
    /// <summary>Game files in place.</summary>
    Done,
    /// <summary>
    /// The player cancelled the step.
    /// </summary>
    Cancelled,
    /// <summary>
    /// The game was running, so nothing was written.
    /// </summary>
    GameRunning,
    /// <summary>
    /// The folder has broken game files and no source to rebuild them from.
    /// </summary>
    NoSource,
    /// <summary>
    /// Not enough disk space for the repair.
    /// </summary>
    NoSpace,
    /// <summary>
    /// The check could not run (it threw). Distinct from <see cref="Failed"/>, which means
    /// files are still wrong after the repair.
    /// </summary>
    CheckFailed,
    /// <summary>
    /// The folder is not one this launcher may write into.
    /// </summary>
    NotOwn,
    /// <summary>
    /// Files are still wrong after the repair, or the repair threw.
    /// </summary>
    Failed,
}

/// <summary>
/// Front-end-shared lifecycle of the game-folder setup step: check all game files, repair
/// whatever is missing or broken, then check again.
///
/// <para>The check and the repair are passed in as delegates rather than called directly, so
/// each front-end can drive them in its own way.</para>
/// </summary>
public sealed class GameSetupFlow
{
    /// <summary>
    /// One pass of the check; `full` asks for the full verification.
    /// </summary>
    public delegate Task CheckFn(CheckReport rep,
        IProgress<(double pct, int changedGroups)> progress, CancellationToken ct, bool full);

    /// <summary>
    /// Rebuilds what the report marks; returns how many items failed.
    /// </summary>
    public delegate Task<int> RepairFn(CheckReport rep,
        IProgress<(double pct, int done, int total)> progress, CancellationToken ct);

    readonly CheckFn _check;
    readonly RepairFn _repair;
    readonly System.Func<bool> _gameRunning;
    readonly System.Func<string, bool>? _canUse;

    /// <param name="check">Downloads + verifies what the game needs.</param>
    /// <param name="repair">Rebuilds what the check marked broken.</param>
    /// <param name="gameRunning">Refuse to run while the game is.</param>
    /// <param name="canUse">Whether a folder may be written into.</param>
    public GameSetupFlow(CheckFn check, RepairFn repair, System.Func<bool> gameRunning,
                         System.Func<string, bool>? canUse = null)
    {
        _check = check;
        _repair = repair;
        _gameRunning = gameRunning;
        _canUse = canUse;
    }

    /// <summary>The flow over <see cref="GameFiles"/>' own check and repair.</summary>
    public static GameSetupFlow For(AppSettings s)
        => new GameSetupFlow(
            (rep, pr, ct, full) => GameFiles.CheckAsync(s, rep, pr, ct, full),
            (rep, pr, ct) => GameFiles.RepairAsync(rep, pr, ct),
            GameLauncher.IsGameRunning);

    /// <summary>
    /// The pass's report while it runs, replaced by the re-check's report only once that re-check
    /// finishes.
    /// </summary>
    public CheckReport? Report { get; private set; }
    /// <summary>
    /// True once a repair was started, even if it then failed or was cancelled.
    /// </summary>
    public bool Repaired { get; private set; }

    /// <summary>Runs check → [repair] → re-check. <see cref="SetupOutcome.Done"/> unless
    /// the player cancelled (<see cref="SetupOutcome.Cancelled"/>), a repair is impossible
    /// (<see cref="SetupOutcome.GameRunning"/> / <see cref="SetupOutcome.NoSource"/> / <see cref="SetupOutcome.NoSpace"/> / <see cref="SetupOutcome.NotOwn"/>), the verification could not
    /// run at all (<see cref="SetupOutcome.CheckFailed"/>), or the game is still broken after repair (<see cref="SetupOutcome.Failed"/>).</summary>
    public async Task<SetupOutcome> RunAsync(IProgress<SetupProgress>? progress, CancellationToken ct)
    {
        try
        {
            // Checked up front so a running game never even starts the download and verify pass.
            if (_gameRunning()) return SetupOutcome.GameRunning;
            // Phase mapping (GameReadiness.Overall).
            void ReportPhase(SetupPhase ph, double pct, int done = 0, int total = 0)
                => progress?.Report(new SetupProgress(ph, GameReadiness.Overall(ph, pct), done, total));

            ReportPhase(SetupPhase.Verify, 0);
            var rep = new CheckReport { Items = GameFiles.EmptyItems() };
            // Published before the check runs, so a caller can watch the report fill in during the
            // pass.
            Report = rep;
            try
            {
                // Progress goes through Inline, so reports run on the check's own thread rather
                // than being posted to a synchronization context.
                await _check(rep, new Inline<(double, int)>(p => ReportPhase(SetupPhase.Verify, p.Item1)),
                    ct, full: true);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the outer handler turns it into Cancelled rather than CheckFailed.
                throw;
            }
            catch (Exception ex)
            {
                // A check that could not run is not "nothing is broken".
                Log.Error("setup check", ex);
                return SetupOutcome.CheckFailed;
            }

            // Cancel between steps too, not only inside the slow ones.
            ct.ThrowIfCancellationRequested();

            int failed = 0;
            // Either chat-excluded problems or a nonzero fix count start the repair; with neither,
            // it goes straight to the re-check.
            if (GameReadiness.FolderProblems(rep) > 0 || rep.FixCount > 0)
            {
                // The game is asked again here because it may have been started during the check.
                var block = GameReadiness.RepairBlock(rep, _gameRunning(), _canUse);
                if (block != null)
                    return GameReadiness.FromBlockKey(block);
                ReportPhase(SetupPhase.Install, 0, 0, rep.FixCount);
                // Set before the call so a repair that throws part-way still counts as attempted.
                Repaired = true;
                try
                {
                    failed = await _repair(rep,
                        new Inline<(double, int, int)>(p => ReportPhase(SetupPhase.Install, p.Item1, p.Item2, p.Item3)),
                        ct);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A repair that threw is not zero failures.
                    Log.Error("setup repair", ex);
                    // Max keeps a count already above zero; a throw before any count came back
                    // becomes 1.
                    failed = System.Math.Max(1, failed);
                }
            }
            // A cancel that arrived during the repair stops here, before the re-check begins.
            ct.ThrowIfCancellationRequested();
            ReportPhase(SetupPhase.Finalize, 0);
            // A fresh report, not the pass's: the re-check judges what the folder holds now.
            var after = new CheckReport { Items = GameFiles.EmptyItems() };
            try
            {
                await _check(after, new Inline<(double, int)>(p => ReportPhase(SetupPhase.Finalize, p.Item1)),
                    ct, full: false);
                // Only a re-check that finished replaces Report; on failure the pass's report
                // stays visible.
                Report = after;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Error("setup re-check", ex);
                return SetupOutcome.CheckFailed;
            }
            ReportPhase(SetupPhase.Finalize, 100);
            // Failures the repair reported win over whatever the re-check found.
            if (failed > 0) return SetupOutcome.Failed;
            // Chat items are left out of both tests (see GameReadiness.FolderProblems).
            if (GameReadiness.FolderUnrepairable(after)) return SetupOutcome.NoSource;
            if (GameReadiness.FolderProblems(after) > 0) return SetupOutcome.Failed;
            return SetupOutcome.Done;
        }
        catch (OperationCanceledException)
        {
            // Every cancellation, from any phase, ends here as one outcome.
            Log.Info("setup cancelled by the player");
            return SetupOutcome.Cancelled;
        }
    }

    /// <summary>An <see cref="IProgress{T}"/> that hands every report to a delegate, without
    /// posting to a synchronization context.</summary>
    private sealed class Inline<T> : IProgress<T>
    {
        private readonly System.Action<T> _a;
        public Inline(System.Action<T> a) => _a = a;
        public void Report(T v) => _a(v);
    }
}
