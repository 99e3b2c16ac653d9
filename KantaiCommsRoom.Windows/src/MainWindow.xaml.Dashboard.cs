/*
 * Fills the main window's fleet tabs and their ship rows from a harbor snapshot. UpdateFleetTab
 * copies fleet-level figures (speed, air power, search score, combat totals, transport points,
 * condition ETA) onto a FleetTabViewModel, then ReconcileFleetShipRows reuses, adds or trims
 * ShipRowViewModel rows and fills each one from a ship or a placeholder. Banner, status icon,
 * sally plate and full-art lookups keep a row's earlier image when the asset isn't available yet,
 * so rows don't blank out between refreshes. Activity text and readiness both read the shared
 * activeSortieFleetIds set, and readiness also reads the condition recovery target that
 * FormatFleetConditionEta stores in harborNotificationRules.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Controls;
using KantaiCommsRoom.Windows.Services;
using Serilog;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Harbor telemetry fleet tabs, ship rows, headquarters assets, and timers.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Builds the transport-point summary for the listed fleets, returning an empty string when
    /// there is nothing to show.
    /// </summary>
    private static string BuildTransportSummaryText(
        HarborSnapshot snapshot,
        IReadOnlyList<int> fleetIds)
    {
        // Ids whose fleet is absent from the snapshot are dropped; the Cast after the null filter
        // only turns the element type non-nullable.
        FleetSnapshot[] fleets = fleetIds.Select(fleetId => snapshot.GetFleet(fleetId)).Where(fleet => fleet != null).Cast<FleetSnapshot>().ToArray();
        return FormatTransportSummary(fleets);
    }

    private static string FormatTransportSummary(IReadOnlyList<FleetSnapshot> fleets)
    {
        // Fleets without transport equipment get no text at all, and so does a null estimate, so
        // callers can treat empty as "hide".
        if (!TransportPointEstimator.HasTransportEquipment(fleets))
        {
            return string.Empty;
        }

        TransportPointEstimate? estimate = TransportPointEstimator.Estimate(fleets);
        if (estimate == null)
        {
            return string.Empty;
        }

        // Invariant culture keeps the digits plain; an estimate of S 12 and A 8 gives "輸送 S12/A8".
        return string.Create(CultureInfo.InvariantCulture, $"輸送 S{estimate.SRank}/A{estimate.ARank}");
    }

    private void UpdateFleetTab(FleetTabViewModel tab, int fleetId, HarborSnapshot snapshot)
    {
        tab.FleetId = fleetId;
        FleetSnapshot? fleetSnapshot = snapshot.GetFleet(fleetId);
        (string conditionEta, string conditionEtaToolTip) = FormatFleetConditionEta(fleetId, fleetSnapshot, snapshot.ObservedAt);
        tab.IsStrikingForce = FleetFormat.IsStrikingForce(fleetId, fleetSnapshot);
        tab.Header = tab.IsStrikingForce ? "遊撃部隊" : FleetFormat.ToFleetHeader(fleetId);
        // A fleet with no snapshot still gets a name, e.g. fleet 3 becomes "第3艦隊".
        tab.Name = fleetSnapshot?.Name ?? $"第{fleetId}艦隊";
        ApplyFleetActivityText(tab, fleetId, fleetSnapshot);
        ApplyFleetReadiness(tab, fleetId, fleetSnapshot);
        // With no snapshot, speed and air power are formatted from 0 rather than left stale.
        tab.SpeedText = "速力 " + FleetFormat.FormatFleetSpeed(fleetSnapshot?.Speed ?? 0);
        tab.AirPowerText = FleetFormat.FormatAirPower(fleetSnapshot?.AirPower ?? 0);
        tab.AirPowerDetailText = FleetFormat.FormatAirPowerDetail(fleetSnapshot);
        tab.SearchText = FleetFormat.FormatSearchScore(fleetSnapshot?.SearchScore);
        tab.SearchDetailText = FleetFormat.FormatSearchScoreDetail(fleetSnapshot?.SearchScore);
        tab.ConditionEtaText = conditionEta;
        tab.ConditionEtaToolTip = conditionEtaToolTip;
        // Air power counts as present only when its maximum is above 0.
        tab.HasAirPower = fleetSnapshot != null && fleetSnapshot.AirPowerMax > 0;
        tab.AirPowerBasic = fleetSnapshot?.AirPowerBasic ?? 0;
        tab.AirPowerMin = fleetSnapshot?.AirPower ?? 0;
        tab.AirPowerMax = fleetSnapshot?.AirPowerMax ?? 0;
        SearchScoreSnapshot? fleetSearch = fleetSnapshot?.SearchScore;
        tab.HasSearchScore = fleetSearch != null;
        tab.BranchWeight1 = fleetSearch?.BranchWeight1 ?? 0;
        tab.BranchWeight2 = fleetSearch?.BranchWeight2 ?? 0;
        tab.BranchWeight3 = fleetSearch?.BranchWeight3 ?? 0;
        tab.BranchWeight4 = fleetSearch?.BranchWeight4 ?? 0;
        tab.ShipLineOfSight = fleetSearch?.ShipLoS ?? 0;
        tab.EquipmentLineOfSight = fleetSearch?.EquipmentLoS ?? 0;
        tab.AdmiralPenalty = fleetSearch?.AdmiralPenalty ?? 0;
        tab.EmptySlotBonus = fleetSearch?.EmptySlotBonus ?? 0;
        tab.TransportPoint = fleetSnapshot?.TransportPoint;
        // Night contact is turned off only for fleet 1 while the player's combined fleet type is
        // above 0; the same flag is passed down to every ship row.
        bool combinedMainFleetNightContactDisabled = fleetId == 1
            && pipeline.ResolvePlayerCombinedFleetType() > 0;
        NightContactDisplayText.ApplyFleet(tab, fleetSnapshot, combinedMainFleetNightContactDisabled);
        FleetCombatStats? combatStats = fleetSnapshot?.CombatStats;
        // Stats show only when combat stats exist and the fleet has at least one ship.
        tab.HasFleetStats = combatStats != null && (fleetSnapshot?.Ships.Count ?? 0) > 0;
        tab.TotalFirepower = combatStats?.Firepower ?? 0;
        tab.TotalTorpedo = combatStats?.Torpedo ?? 0;
        tab.TotalAntiAir = combatStats?.AntiAir ?? 0;
        tab.TotalAntiSubmarine = combatStats?.AntiSubmarine ?? 0;
        tab.TotalEvasion = combatStats?.Evasion ?? 0;
        tab.TotalArmor = combatStats?.Armor ?? 0;
        tab.TotalHp = combatStats?.Hp ?? 0;
        tab.TotalLineOfSight = combatStats?.LineOfSight ?? 0;
        tab.FleetAntiAir = combatStats?.FleetAntiAir ?? 0;
        ReconcileFleetShipRows(
            tab.Ships,
            fleetId,
            fleetSnapshot,
            snapshot.ObservedAt,
            combinedMainFleetNightContactDisabled);
        // Sally badges are refreshed after the rows, using the same sally plate lookup the rows
        // use.
        tab.RefreshSallyBadges(ResolveSallyPlateSource);
    }

    private void ApplyFleetActivityText(
        FleetTabViewModel tab,
        int fleetId,
        FleetSnapshot? fleetSnapshot)
    {
        bool activeSortie = activeSortieFleetIds.Contains(fleetId);
        bool strikingForce = FleetFormat.IsStrikingForce(fleetId, fleetSnapshot);
        bool unsupplied = IsFleetUnsupplied(fleetSnapshot);
        // Ships already in repair don't raise the heavy-damage warning; comparing with true turns
        // a null snapshot into false.
        bool heavyDamage = fleetSnapshot?.Ships.Any(ship =>
            ship.IsHeavilyDamaged() && !ship.InRepair) == true;
        bool sallying = fleetSnapshot?.Ships.Any(ship =>
            ship.SallyArea > 0) == true;
        // During a sortie the supply need is kept out of the headline, while HasSupplyWarning
        // still reflects it.
        bool headlineNeedsSupply = !activeSortie && unsupplied;
        tab.HasSupplyWarning = unsupplied;
        tab.HasHeavyDamageWarning = heavyDamage;
        tab.HasSallyWarning = sallying;
        tab.NeedsSupply = headlineNeedsSupply;

        // Precedence is sortie, then striking force, then expedition state, so a sortieing
        // striking force reads "出撃中".
        string expeditionText = activeSortie
            ? "出撃中"
            : strikingForce
                ? "遊撃部隊"
                : FormatExpedition(fleetId, fleetSnapshot?.Expedition);
        // An idle unsupplied fleet reads, e.g., "待機 ・要補給"; a striking force never gets the suffix.
        tab.ExpeditionText = headlineNeedsSupply && !strikingForce
            ? expeditionText + " ・要補給"
            : expeditionText;
    }

    /// <summary>
    /// The checks run in a fixed priority and the first match wins: no data, sortie, expedition,
    /// unrepaired heavy damage, repair, supply, condition recovery, and finally ready.
    /// </summary>
    private void ApplyFleetReadiness(
        FleetTabViewModel tab,
        int fleetId,
        FleetSnapshot? fleetSnapshot)
    {
        if (fleetSnapshot == null)
        {
            tab.SetReadiness("--", FleetReadinessKind.Muted);
            return;
        }

        if (activeSortieFleetIds.Contains(fleetId))
        {
            tab.SetReadiness("出撃中", FleetReadinessKind.Active);
            return;
        }

        if (fleetSnapshot.Expedition != null)
        {
            tab.SetReadiness("遠征中", FleetReadinessKind.Active);
            return;
        }

        if (fleetSnapshot.Ships.Any(ship => ship.IsHeavilyDamaged() && !ship.InRepair))
        {
            tab.SetReadiness("大破あり", FleetReadinessKind.Warning);
            return;
        }

        // This checks repair against the current clock through latestHarborSnapshot, so the result
        // can change with time alone, without a new snapshot.
        if (fleetSnapshot.Ships.Any(ship => latestHarborSnapshot.IsShipUnderRepair(ship, DateTimeOffset.Now)))
        {
            tab.SetReadiness("入渠あり", FleetReadinessKind.Recover);
            return;
        }

        if (IsFleetUnsupplied(fleetSnapshot))
        {
            tab.SetReadiness("要補給", FleetReadinessKind.Warning);
            return;
        }

        // The target comes from FormatFleetConditionEta; once the countdown completes this falls
        // through to "準備完了".
        if (harborNotificationRules.TryGetConditionRecoveryTarget(fleetId, out DateTimeOffset recoveryAt)
            && !CountdownFormat.IsCountdownComplete(recoveryAt))
        {
            tab.SetReadiness("回復まで " + CountdownFormat.FormatCountdown(recoveryAt), FleetReadinessKind.Recover);
            return;
        }

        tab.SetReadiness("準備完了", FleetReadinessKind.Ready);
    }
    
    /// <summary>
    /// Rechecks readiness on a clock tick only for fleets with a ship in repair, so "入渠あり" can
    /// clear when a repair ends between snapshots.
    /// </summary>
    private void UpdateRepairReadinessByClock()
    {
        if (latestHarborSnapshot == null)
        {
            return;
        }

        // Fleet ids are 1-based and map to tab index fleetId - 1, bounded by the number of tabs.
        for (int fleetId = 1; fleetId <= FleetTabItems.Count; fleetId++)
        {
            FleetSnapshot? fleetSnapshot = latestHarborSnapshot.GetFleet(fleetId);
            if (fleetSnapshot == null || !fleetSnapshot.Ships.Any(ship => ship.InRepair))
            {
                continue;
            }

            // Only readiness is reapplied here; the other tab fields keep the values from the last
            // full update.
            ApplyFleetReadiness(FleetTabItems[fleetId - 1], fleetId, fleetSnapshot);
        }
    }

    private void ReconcileFleetShipRows(
        ObservableCollection<ShipRowViewModel> rows,
        int fleetId,
        FleetSnapshot? fleetSnapshot,
        DateTimeOffset observedAt,
        bool nightContactDisabledByCombinedMainFleet)
    {
        bool hasShips = fleetSnapshot != null && fleetSnapshot.Ships.Count > 0;
        // A fleet with ships shows min(ship count, FleetDisplayRowCapacity) rows; a missing or
        // empty fleet shows a full capacity of placeholder rows.
        int desiredCount = hasShips ? Math.Min(fleetSnapshot!.Ships.Count, FleetDisplayRowCapacity) : FleetDisplayRowCapacity;

        // Both timer maps are keyed by roster id and built once per fleet, before the loop.
        var akashiTargets = UpdateAkashiRepairTargets(fleetId, fleetSnapshot, observedAt);
        var nozakiTargets = UpdateNozakiSupplyTargets(fleetId, fleetSnapshot, observedAt);

        for (int index = 0; index < desiredCount; index++)
        {
            // Rows are appended only as needed and existing rows are reused, so images already
            // resolved on a row survive the refresh.
            if (index >= rows.Count)
            {
                rows.Add(new ShipRowViewModel());
            }

            ShipRowViewModel row = rows[index];
            if (hasShips)
            {
                ShipSnapshot ship = fleetSnapshot!.Ships[index];
                UiModelFactory.ApplyShipSnapshot(row, ship, ResolveReconciledBannerSource(row, ship.BannerPath), activeSortieFleetIds.Contains(fleetId), ResolveEquipmentIconSource, ResolveRocketBarrageIconType(), ResolveReconciledSallyPlateSource(row, ship.SallyArea), nightContactDisabledByCombinedMainFleet);
                // Evacuation icons are only considered while this fleet is on an active sortie.
                ApplyReconciledShipStatusIcon(row, ship, activeSortieFleetIds.Contains(fleetId), fleetSnapshot.Expedition != null);
                ApplyReconciledFullArt(row, ship);
                
                // Ships missing from a timer map get empty text, which clears an earlier countdown
                // on a reused row.
                row.AkashiRepairText = akashiTargets.TryGetValue(ship.RosterId, out DateTimeOffset akashiCompleteAt)
                    ? CountdownFormat.FormatAkashiRepairCountdown(akashiCompleteAt) : string.Empty;
                row.NozakiSupplyText = nozakiTargets.TryGetValue(ship.RosterId, out DateTimeOffset nozakiCompleteAt)
                    ? CountdownFormat.FormatNozakiSupplyCountdown(nozakiCompleteAt) : string.Empty;

                // Slots are logged 1-based.
                LogDamageOverlayDiagnostic(fleetId, index + 1, ship, row);
            }
            else
            {
                ApplyPlaceholderShipRow(row, fleetId, index + 1);
            }
        }

        // Trailing rows beyond the desired count are removed from the end, so the surviving rows
        // keep their indexes.
        while (rows.Count > desiredCount)
        {
            rows.RemoveAt(rows.Count - 1);
        }
    }

    private void LogDamageOverlayDiagnostic(int fleetId, int slot, ShipSnapshot ship, ShipRowViewModel row)
    {
        // Ships at full HP, not in repair, not evacuated and without an overlay are skipped, so
        // only damage-related rows are logged.
        if (ship.CurrentHp >= ship.MaxHp && !ship.InRepair && !ship.Evacuated && !row.HasStatusOverlay) return;
        Serilog.Log.Information("[damage-overlay] f{Fleet} s{Slot} {Name} hp={Hp}/{Max} inRepair={InRepair} evac={Evac} warning={Warning} overlay={HasOverlay} key={Key} mod={Mod} hvy={Hvy} hasIcon={HasIcon} iconKind={IconKind}", fleetId, slot, ship.Name, ship.CurrentHp, ship.MaxHp, ship.InRepair, ship.Evacuated, row.Warning, row.HasStatusOverlay, row.StatusOverlayKey, row.IsModerateDamageOverlay, row.IsHeavyDamageOverlay, row.HasStatusIcon, row.StatusIconKind);
    }

    private ImageSource? ResolveEquipmentIconSource(int iconType)
    {
        // Yields null when no game image service is set.
        return gameImages?.ResolveEquipmentIcon(iconType);
    }

    private ImageSource? ResolveSallyPlateSource(int sallyArea)
    {
        return gameImages?.ResolveSallyPlate(sallyArea);
    }

    private ImageSource? ResolveReconciledSallyPlateSource(ShipRowViewModel row, int sallyArea)
    {
        // Area 0 or below means no plate; otherwise a failed lookup keeps the row's current plate
        // only if it was for the same area.
        if (sallyArea <= 0) return null;
        ImageSource? source = ResolveSallyPlateSource(sallyArea);
        return source ?? (row.SallyArea == sallyArea ? row.SallyPlateSource : null);
    }

    /// <summary>
    /// Icon priority: evacuated (when shown), repair, expedition, heavy, moderate, light damage,
    /// otherwise none.
    /// </summary>
    private static ShipStatusIcon? ResolveShipStatusIconKind(
        ShipSnapshot ship,
        bool showEvacuation,
        bool onExpedition)
    {
        if (showEvacuation && ship.Evacuated)
        {
            return ShipStatusIcon.Evacuated;
        }

        if (ship.InRepair)
        {
            return ShipStatusIcon.Repair;
        }

        if (onExpedition)
        {
            return ShipStatusIcon.Expedition;
        }

        if (ship.IsHeavilyDamaged())
        {
            return ShipStatusIcon.HeavyDamage;
        }

        if (ship.IsModeratelyDamaged())
        {
            return ShipStatusIcon.ModerateDamage;
        }

        if (ship.IsLightlyDamaged())
        {
            return ShipStatusIcon.LightDamage;
        }

        return null;
    }

    private void ApplyReconciledShipStatusIcon(
        ShipRowViewModel row,
        ShipSnapshot ship,
        bool showEvacuation,
        bool onExpedition)
    {
        ShipStatusIcon? kind = ResolveShipStatusIconKind(ship, showEvacuation, onExpedition);
        if (kind == null)
        {
            row.StatusIconKind = null;
            row.StatusIconSource = null;
            return;
        }

        // A fresh source replaces whatever the row showed, including an icon of a different kind.
        ImageSource? source = gameImages?.ResolveShipStatusIcon(kind.Value);
        if (source != null)
        {
            row.StatusIconKind = kind;
            row.StatusIconSource = source;
            return;
        }

        // Asset not cached yet: never clear an icon we already resolved.
        if (row.StatusIconKind == kind && row.StatusIconSource != null)
        {
            return;
        }

        // The new kind is stored with a null source so a later refresh with the asset cached can
        // fill it in.
        row.StatusIconKind = kind;
        row.StatusIconSource = null;
    }

    private int ResolveRocketBarrageIconType()
    {
        // 0 means not yet resolved; a lookup that returns 0 is simply asked again on the next
        // call.
        if (rocketBarrageIconType == 0)
        {
            rocketBarrageIconType = pipeline.ResolveEquipmentIconType(274);
        }
        return rocketBarrageIconType;
    }

    private ImageSource? ResolveReconciledBannerSource(ShipRowViewModel row, string? bannerPath)
    {
        // The cached image is reused only when the row already shows this path and that path was
        // the one actually applied.
        if (row.BannerImageSource != null && string.Equals(row.BannerPath, bannerPath, StringComparison.Ordinal)
            && string.Equals(row.AppliedBannerPath, bannerPath, StringComparison.Ordinal))
        {
            return row.BannerImageSource;
        }

        ImageSource? source = ResolveShipBannerSource(bannerPath);
        if (source != null)
        {
            // AppliedBannerPath advances only on a successful lookup, so a failed lookup leaves
            // the old image in place and retries next time.
            row.AppliedBannerPath = bannerPath;
            return source;
        }
        return row.BannerImageSource;
    }

    /// <summary>
    /// Applies the decoded full art beside the compact banner.
    /// </summary>
    private void ApplyReconciledFullArt(ShipRowViewModel row, ShipSnapshot ship)
    {
        if (ship.ShipId <= 0)
        {
            row.ClearFullArt();
            return;
        }

        bool moderatelyDamaged = ship.IsModeratelyDamaged();
        // The key combines ship id and moderate-damage state, so a change in damage state forces
        // the art to be reloaded.
        string artKey = ShipFullArtDisplayKey.Create(ship.ShipId, moderatelyDamaged);
        // The early exit needs both a matching key and art on screen; a key stored alongside
        // cleared art still lets later calls retry.
        if (string.Equals(artKey, row.FullArtKey, StringComparison.Ordinal) && row.HasFullArt)
        {
            return;
        }

        ShipFullArtPlacement? placement = pipeline.ResolveShipFullArtPlacement(
            ship.ShipId,
            ship.CurrentHp,
            ship.MaxHp);
        // A missing placement or a zero-sized face box counts as unusable.
        if (placement == null || placement.FaceW <= 0 || placement.FaceH <= 0)
        {
            // Art already showing for the same ship, possibly in the other damage state, is kept
            // rather than cleared while the new art is unavailable.
            if (row.HasFullArt && ShipFullArtDisplayKey.IsForShip(row.FullArtKey, ship.ShipId))
            {
                return;
            }
            row.ClearFullArt();
            row.FullArtKey = artKey;
            return;
        }

        // Decoded art may not be ready yet; ApplyDecodedFleetFullArtSources calls back in here
        // once decoding has happened.
        System.Windows.Media.ImageSource? artSource = receivedImageCache?.TryGetDecodedShipFullArtSource(
                ship.ShipId,
                moderatelyDamaged);
        if (artSource == null)
        {
            if (row.HasFullArt && ShipFullArtDisplayKey.IsForShip(row.FullArtKey, ship.ShipId))
            {
                return;
            }
            row.ClearFullArt();
            row.FullArtKey = artKey;
            return;
        }

        row.ApplyFullArt(
            artSource,
            placement.FaceX,
            placement.FaceY,
            placement.FaceW,
            placement.FaceH);
        row.FullArtKey = artKey;
    }

    private void ApplyDecodedFleetFullArtSources(HarborSnapshot snapshot)
    {
        // Roster ids of 0 or below are left out of the lookup.
        var ships = snapshot.Fleets
            .SelectMany(fleet => fleet.Ships)
            .Where(ship => ship.RosterId > 0)
            .ToDictionary(ship => ship.RosterId);

        foreach (ShipRowViewModel row in FleetTabItems.SelectMany(fleet => fleet.Ships))
        {
            // Placeholder rows carry roster id 0 and are skipped, as are rows whose ship is no
            // longer in the snapshot.
            if (row.RosterId <= 0 || !ships.TryGetValue(row.RosterId, out ShipSnapshot? ship))
            {
                continue;
            }
            ApplyReconciledFullArt(row, ship);
        }
        // The secretary art is refreshed from the same snapshot after the fleet rows.
        secretaryArt?.Apply(snapshot);
    }

    private void ApplyPlaceholderShipRow(ShipRowViewModel row, int fleetId, int slot)
    {
        // The default banner for a null path is requested, and BannerPath is reset so a later real
        // ship resolves its banner again.
        row.BannerImageSource = shipBannerImageProvider?.GetBannerImageSource(null);
        row.BannerPath = null;
        row.RosterId = 0;
        // Slot 2 of a fleet reads "<short header>-2 未受信".
        row.Name = $"{FleetFormat.ToFleetShortHeader(fleetId)}-{slot} 未受信";
        row.Level = 0;
        row.CurrentHp = 0;
        row.MaxHp = 1;
        row.Condition = 0;
        row.Speed = 0;
        row.ExperienceToNext = 0;
        row.NextRemodelLevel = null;
        row.FuelPercent = 0;
        row.AmmoPercent = 0;
        row.SallyArea = 0;
        row.SallyPlateSource = null;
        row.AircraftText = string.Empty;
        row.AkashiRepairText = string.Empty;
        row.NozakiSupplyText = string.Empty;
        row.EquipmentSlots = Array.Empty<EquipmentSlotViewModel>();
        row.Firepower = 0;
        row.Torpedo = 0;
        row.AntiAir = 0;
        row.Armor = 0;
        row.AntiSubmarine = 0;
        row.Luck = 0;
        row.ClearCombatReadiness();
        // Full art and the status icon are cleared so a reused row shows nothing from the ship
        // that used to fill it.
        row.ClearFullArt();
        row.StatusIconKind = null;
        row.StatusIconSource = null;
        row.Warning = "未受信";
    }

    private (string Text, string ToolTip) FormatFleetConditionEta(int fleetId, FleetSnapshot? fleet, DateTimeOffset observedAt)
    {
        if (fleet == null)
        {
            // With no fleet data the recovery target is cleared, so readiness can't show a stale
            // countdown.
            harborNotificationRules.ClearConditionRecoveryTarget(fleetId);
            return ("--", "艦隊情報未受信");
        }

        FleetConditionRecoveryEta eta = ConditionRecoveryEtaEstimator.EstimateFleet(
            fleet,
            observedAt,
            activeSortieFleetIds,
            settings.ConditionRecoveryThreshold);
        
        // A target is stored only for a pending ETA with a time; every other status clears it.
        if (eta.Status == FleetConditionRecoveryEtaStatus.Pending && eta.EstimatedAt.HasValue)
        {
            harborNotificationRules.SetConditionRecoveryTarget(fleetId, eta.EstimatedAt.Value);
        }
        else
        {
            harborNotificationRules.ClearConditionRecoveryTarget(fleetId);
        }

        // With a threshold of 49, Ready reads "回復済み" with "全艦 cond 49 以上"; Pending shows a
        // countdown and a tooltip with the local estimated HH:mm and the observation time.
        return eta.Status switch
        {
            FleetConditionRecoveryEtaStatus.Ready => ("回復済み", $"全艦 cond {settings.ConditionRecoveryThreshold} 以上"),
            FleetConditionRecoveryEtaStatus.Pending => (CountdownFormat.FormatConditionEtaCountdown(eta.EstimatedAt!.Value), $"cond {settings.ConditionRecoveryThreshold} まで {eta.EstimatedAt.Value.ToLocalTime():HH:mm} 予定 / 観測 {observedAt.ToLocalTime():HH:mm:ss}"),
            FleetConditionRecoveryEtaStatus.Expedition => ("遠征中", "帰投後に再計算"),
            FleetConditionRecoveryEtaStatus.Sortie => ("出撃中", "帰投後に再計算"),
            _ => ("--", "艦隊情報未受信")
        };
    }

    private void UpdateTimerRows(HarborSnapshot snapshot)
    {
        // The timer rows are refreshed with the player's current combined fleet type.
        harborTimers?.Update(snapshot, pipeline.ResolvePlayerCombinedFleetType());
    }

    private static bool IsFleetUnsupplied(FleetSnapshot? fleet)
    {
        // Comparing with true makes a null fleet count as supplied.
        return fleet?.Ships.Any(ship => ship.NeedsSupply()) == true;
    }

    private string FormatExpedition(int fleetId, ExpeditionSnapshot? expedition)
    {
        if (expedition == null)
        {
            // With no running expedition, a recorded completion shows as "<name> 完了", otherwise
            // "待機".
            return completedExpeditionDisplays.TryGetValue(fleetId, out CompletedExpeditionDisplay? completed)
                ? $"{completed.Name} 完了"
                : "待機";
        }

        return CountdownFormat.FormatExpeditionName(expedition) + " " + CountdownFormat.FormatCountdown(expedition.CompleteAt);
    }

    private async void OnLlamaClick(object sender, RoutedEventArgs e)
    {
        // One button toggles the local LLM server: it stops it when active and starts it
        // otherwise.
        if (llmController.IsActive)
        {
            await StopLlmServerAsync("LLM 停止");
            return;
        }

        await StartLlmServerAsync();
    }
}
