/*
 * Declares the combat authority contract: callers read the target snapshot, submit fire requests
 * and may ask for a reset at an authority time, which TryReset can decline by returning false. It
 * also lists two accepting and eight rejecting decision codes, plus two camera modes.
 */
namespace NORREDOR.DOTS.Combat
{
    /// <summary>The authority that decides shots against the realm's combat target.</summary>
    public interface IRealmCombatAuthority
    {
        RealmCombatTargetSnapshot Target { get; }
        RealmFireResult Submit(RealmFireRequest request);
        bool TryReset(double authorityTimeSeconds);
    }

    public enum RealmCombatDecisionCode
    {
        AcceptedHit,
        AcceptedMiss,
        RejectedDuplicate,
        RejectedStale,
        RejectedUnknownTarget,
        RejectedDefeatedTarget,
        RejectedCadence,
        RejectedOrigin,
        RejectedDirection,
        RejectedObstruction
    }

    public enum RealmCameraMode
    {
        TightThirdPerson,
        FirstPerson
    }
}
