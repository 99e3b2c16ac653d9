/*
 * Declares record types, nested in the live release session, that carry sampled state for Pixi
 * display instances: tween samples, active banners and banner lookups. Each is keyed by an
 * instance key string and carries nullable timestamps in page milliseconds, so an unsampled value
 * stays null rather than zero. The tween sample record adds a hand-written Deconstruct so callers
 * can unpack its 26 values by position.
 */
using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Windows;

public sealed partial class BattleTimelineLiveReleaseSession : IAsyncDisposable
{
    private sealed partial record PixiTweenSampleTarget
    {
        /// <summary>
        /// Positional deconstruction such as var (key, source, role, ...) = target binds by
        /// parameter order, not by name. Several neighbouring parameters share a type, like the run
        /// of double? from CreatedAtPageMilliseconds to TweenToDurationMilliseconds. Swapping or
        /// inserting one of them would still compile but would silently shift values in every
        /// caller, so new values belong at the end.
        /// </summary>
        public void Deconstruct(
            out string InstanceKey,
            out string Source,
            out string Role,
            out CombatantSide? AttackerSide,
            out int? AttackerSlot,
            out int? AttackerSlotIndex,
            out CombatantFleetRole? AttackerFleetRole,
            out int? AttackerMasterShipId,
            out int? AttackerMemberShipId,
            out CombatantSide? VisualSide,
            out int? VisualMasterShipId,
            out string VisualShipName,
            out int? VisualLevel,
            out double? Alpha,
            out bool? Visible,
            out string EventKind,
            out bool HasDestroyedAt,
            out double? CreatedAtPageMilliseconds,
            out double? DestroyedAtPageMilliseconds,
            out double? DrainedAtPageMilliseconds,
            out double? GlobalX,
            out double? TargetX,
            out double? TargetAlpha,
            out double? TweenToDurationMilliseconds,
            out CombatantSide? AirWarPlaneSide,
            out bool? AirWarPlaneCrashed)
        {
            // The this. qualifier is required because each out parameter has the same name as the
            // property it copies. Without it, the assignment would read the unassigned parameter
            // and fail to compile.
            InstanceKey = this.InstanceKey;
            Source = this.Source;
            Role = this.Role;
            AttackerSide = this.AttackerSide;
            AttackerSlot = this.AttackerSlot;
            AttackerSlotIndex = this.AttackerSlotIndex;
            AttackerFleetRole = this.AttackerFleetRole;
            AttackerMasterShipId = this.AttackerMasterShipId;
            AttackerMemberShipId = this.AttackerMemberShipId;
            VisualSide = this.VisualSide;
            VisualMasterShipId = this.VisualMasterShipId;
            VisualShipName = this.VisualShipName;
            VisualLevel = this.VisualLevel;
            Alpha = this.Alpha;
            Visible = this.Visible;
            EventKind = this.EventKind;
            HasDestroyedAt = this.HasDestroyedAt;
            CreatedAtPageMilliseconds = this.CreatedAtPageMilliseconds;
            DestroyedAtPageMilliseconds = this.DestroyedAtPageMilliseconds;
            DrainedAtPageMilliseconds = this.DrainedAtPageMilliseconds;
            GlobalX = this.GlobalX;
            TargetX = this.TargetX;
            TargetAlpha = this.TargetAlpha;
            TweenToDurationMilliseconds = this.TweenToDurationMilliseconds;
            AirWarPlaneSide = this.AirWarPlaneSide;
            AirWarPlaneCrashed = this.AirWarPlaneCrashed;
        }
    }
    /// <summary>
    /// Only the last two timestamps have null defaults, so callers may omit them. As a record it
    /// compares by value across every member, including Visible, InFront, Invisible and the
    /// optional timestamps.
    /// </summary>
    private sealed record PixiActiveBannerTarget(
        string InstanceKey,
        string ActionStartInstanceKey,
        string BannerKey,
        CombatantSide Side,
        int Slot,
        string DamageTargetKey,
        string Label,
        string Role,
        string Source,
        string ActionStartHint,
        bool? Visible,
        bool? InFront,
        bool? Invisible,
        bool? AttackTweenActive,
        double? CreatedAtPageMilliseconds = null,
        double? DrainedAtPageMilliseconds = null);
    private sealed partial record PixiBannerLookupTarget(
        string InstanceKey,
        string BannerKey,
        CombatantSide Side,
        int Slot,
        int? SlotIndex,
        CombatantFleetRole? AttackerFleetRole,
        string DamageTargetKey,
        string Label,
        string Role,
        string Source,
        int? AttackerMasterShipId,
        int? AttackerMemberShipId,
        long? BurstSeq,
        string ArgumentType,
        int? BurstOrder,
        double? AtPageMilliseconds = null,
        double? DrainedAtPageMilliseconds = null,
        double? PushedAtPageMilliseconds = null);
}
