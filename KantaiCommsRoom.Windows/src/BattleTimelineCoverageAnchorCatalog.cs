using System;
using System.Collections.Generic;
using System.Linq;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.Presentation;
using KantaiCommsRoom.Core.Battle.Timeline;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Windows {
    /// <summary>
    /// Maps V8 coverage of the game's main script onto battle phases. A frame counts only if it
    /// lies wholly inside an anchor range and passes the script identity check, and the diagnostics
    /// report why the other frames were ignored.
    /// </summary>
    internal static class BattleTimelineCoverageAnchorCatalog {
        /// <summary>
        /// Query used when the contract offers no catalog. Frames then pass only if their URL
        /// contains this text and no hash applies.
        /// </summary>
        private const string MissingKcrCommonScriptQuery = "<kcr-common-missing>";
        /// <summary>
        /// Compared against the URL path only, so query strings and hosts do not affect the path
        /// check.
        /// </summary>
        private const string ExpectedMainScriptPath = "/kcs2/js/main.js";

        // Verified canonical main.js offset from the retained FF6 charge action.
        // Layer explosion also reaches this coverage range, but it sorts below the
        // actual battle/cutin/gunfire/charge action path.
        private const int LayerDamageStartOffset = 10116146;
        /// <summary>
        /// The end is inclusive under CoverageAnchorRange.Contains, so a frame ending exactly at
        /// 10118897 still falls in the damage-number slice.
        /// </summary>
        private const int LayerDamageEndOffset = 10118897;
        /// <summary>
        /// Anchors with this signal key report the coverage delta as their marker count instead of
        /// 1.
        /// </summary>
        private const string LayerDamageSignalGroup = "damage-number";
        /// <summary>
        /// Used both as subtask and signal group of the runtime air result-hit anchor, and it also
        /// gets delta-based marker counts.
        /// </summary>
        private const string AirBattleResultHitSignalGroup = "air-result-hit";

        // Verified send-out flight setup and water-surface impact explosion ranges.
        // Division-support source-labeled slices, including 10121734-10122470, stay out.
        internal const int LayerExplosionDamageExplosionStartOffset = 10121590;
        /// <summary>
        /// These two ranges, not the damage-number slice, form the runtime AirBattle result-hit
        /// anchor added in AddRuntimeAirBattleResultHitAnchor.
        /// </summary>
        internal const int LayerExplosionDamageExplosionEndOffset = 10121890;
        /// <summary>
        /// The explosion range 10121590-10121890 and this water-column range are separate, with a
        /// gap between them. A frame spanning both, such as 10121590-10126357, lies wholly inside
        /// neither and so matches neither.
        /// </summary>
        internal const int LayerExplosionWaterColumnStartOffset = 10125906;
        internal const int LayerExplosionWaterColumnEndOffset = 10126357;

        // Exact canonical main.js inlined-callee evidence from
        // battle_task_kansaiki_task_plane_hitemR.xml at v10.05 main.js1621.
        // These bounds intentionally cover only that Kansai(kai)-family task plane
        // action setup block; do not widen them to the caller, ship/status handlers,
        // complete task_plane factory, or neighboring KRS/BKN task-plane branches.
        internal const int PhaseAttackKansaikiTaskPlaneStartOffset = 8479211;
        /// <summary>
        /// One range feeds two runtime anchors, normal and carrier action-start. A frame inside it
        /// counts for both and is matched twice within Shelling.
        /// </summary>
        internal const int PhaseAttackKansaikiTaskPlaneEndOffset = 8487100;

        // Observed V8 main.js coverage for a real missed ASW depth-charge/ashigaru
        // display sequence. The three visible-delay/cap/max-calc ranges repeatedly
        // landed on same-named display sub-function offsets that are not defined in
        // the supplied main.js source tree. Group those labels into one
        // order-insensitive visible MISS signal instead of treating the unresolved
        // labels as anchors.
        private const int MissDisplayStartOffset = 10348589;
        private const int MissDisplayEndOffset = 10348695;
        /// <summary>
        /// BuildAnchors drops every contract entry carrying this group, so only anchors written in
        /// this file can use it.
        /// </summary>
        private const string MissDisplaySignalGroup = "miss-display";

        // These are display-layer web markers, not BattlePresentationEvent/VIVID pipeline stages.
        // Stable phase+subtask labels prevent exact duplicate offsets from turning into
        // extra hit/cut-in pulses during adaptive lifecycle grouping.
        private static readonly IReadOnlyList<CoverageAnchor> FallbackAnchors = new[] {
            // AppCommon/main.js@9282490-9289873
            new CoverageAnchor(BattlePhase.Engagement, "Engagement.enemy-enter", "enemy-enter", [
                // main.js@9282490-9295274 shows the enemy-battle return sets/logs the returned
                // availability object before deciding which command menu to display.  Keep the
                // availability object/enemy-enter lifecycle separate from the enemy-battle entrance
                // transition so the narration can follow the selected navigation result:
                // MAP_START/ENEMY_START for deployment or MAP_NEXT/ENEMY_NEXT after an ordinary
                // selected item, while EXP_START/EXP_NEXT belongs to the deploy/result-1/result-2
                // selected item.  Do not widen back to the old whole-return block once the source
                // has an availability-specific boundary.
                new(9269745, 9282490), // verified enemy-battle return setup/current-map-info target, main.js@9269745-9282490
                new(9184640, 9197418), // exact, main.js@9184640-9197418
                new(9089772, 9105511),
                new(9105512, 9128707),
                new(9140536, 9149212),
            ], SignalGroup: "engagement-enemy-enter"),
            // Structural search-result coverage. The cause-neutral anchor stays ungrouped, while
            // the compatibility SignalKey remains the search-formation lifecycle group so adaptive
            // post-fold/settle behavior is unchanged.
            new CoverageAnchor(BattlePhase.Engagement, "Engagement.search-result", "search-result", [
                new(8946421, 8953410), // verified enemy-battle parent workflow slice
                new(9089772, 9105511),
                new(9158526, 9172331),
            ], SignalGroup: "engagement-search-formation"),
            new CoverageAnchor(BattlePhase.Engagement, "Engagement.search-and-formation", "search-and-formation", [
                new(9089772, 9105511),
            ], SignalGroup: "engagement-search-formation"),

            new CoverageAnchor(BattlePhase.AirBase, "AirBase.base-air-start", "base-air-start", [
                new(8946421, 8953410), // verified land-raid parent workflow slice
                new(9773791, 9778082), // verified narrow main.js CutinAirRaid@388-405
            ], SignalGroup: null),
            new CoverageAnchor(BattlePhase.AirBase, "AirBase.base-air-damage", "base-air-damage", [
                new(8502844, 8512093), // verified pdf1-018 raid action handler@5-69
                new(8516693, 8522658), // verified pdf1-018 raid action handler@73-89
                new(6099957, 6122230), // verified pdf3-004 missing-element/low-interval raid warning and inline handler@180-205,@407-411,@292-295; source labels the existing extracted major-damage branch from first-damage boundary to command-formation wait
                new(9773791, 9778082), // verified narrow main.js CutinAirRaid@388-405
                new(7725217, 7743877), // exact target, @7766-7856 from OffANEventControlerMain missing-element/low-interval silent-skip branches and inline major-damage handler@7586-7638 and@7661-7663; excludes 7700-7720/7775-7795 gates, past-act@7540-7584, warning-next@6727, and OffAPEvent
            ], SignalGroup: null),
            // Land-base aerial-defense coverage is still scheduled as AirBase/base-air.
            // Keep this label cause-neutral so it cannot be mistaken for an Opening ASW
            // actor/effect anchor if the display surface gains a dedicated role later.
            new CoverageAnchor(BattlePhase.AirBase, "AirBase.anti-air", "anti-air", [
                // main.js@9337072-9344372 preserves the proven land-base anti-air ASW/RIPPLE branch.
                // Deliberately exclude the nearby 9344373-9345215 AACI branch, which belongs to the
                // distinct air-battle Anti-Air Cut-In role.
                new(9337072, 9344372),
                new(9742450, 9746453), // verified raid completion CACIHappenRealTime@5-17
            ], SignalGroup: "air-base-anti-air"),
            // Land-raid confirmed-stage shake/combo display, shared with the damage-number group.
            new CoverageAnchor(BattlePhase.AirBase, "AirBase.base-air-damage", "base-air-damage-number",
                [
                    new(LayerDamageStartOffset, LayerDamageEndOffset), // verified shared BattleScene layer shake/combo display slice
                ],
                SignalGroup: LayerDamageSignalGroup),
            // Detailed air-battle display groups. Keep ranges grouped by jet, CACI,
            // ordinary attacker damage, bomber damage, and air-torpedo damage; the exact
            // catalog frame hits remain available for diagnostics.
            new CoverageAnchor(BattlePhase.AirBattle, "AirBattle.seiku", "seiku", [
                new(9370727, 9373669), // verified narrow formation/seiku selector and missing height-table fallback
            ]),
            new CoverageAnchor(BattlePhase.AirBattle, "AirBattle.aaci", "aaci", [
                new(9337072, 9344372), // verified anti-air cut-in detection setup and gate@24-37
                new(9742450, 9746453), // verified AACI execution/completion gate and hook@5-17
            ], SignalGroup: "air-battle-anti-air"),
            new CoverageAnchor(BattlePhase.AirBattle, "AirBattle.anti-air", "anti-air", [
                new(9337072, 9344372), // verified AirBattleAntiAirCheck display branch@56-246
                new(9742450, 9746453), // verified AACI execution/completion gate and hook@5-17
            ], SignalGroup: "air-battle-anti-air"),
            new CoverageAnchor(BattlePhase.AirBattle, "AirBattle.aircraft-flight", "aircraft-flight", [
                new(8502844, 8512093), // verified miss-path zero set@13 and displayFlagAnim helper@1-33
                new(8516693, 8522658), // verified displayFlagAnim@8-17
                new(8549365, 8555355), // verified CreateBaku_66_66 flight entry/path@4-265 and miss split@45-49
            ]),
            new CoverageAnchor(BattlePhase.AirBattle, "AirBattle.bombing", "bombing", [
                new(8502844, 8512093), // verified Bomb/MissH display@13-21 and helper@1-33
                new(8516693, 8522658), // verified displayFlagAnim@8-17
            ]),
            new CoverageAnchor(BattlePhase.AirBattle, "AirBattle.bombing", "bombing-damage-number", [
                new(LayerDamageStartOffset, LayerDamageEndOffset), // verified shared BattleScene layer shake/combo display slice
            ], SignalGroup: LayerDamageSignalGroup),
            new CoverageAnchor(BattlePhase.AirBattle, "AirBattle.air-torpedo", "air-torpedo", [
                new(8502844, 8512093), // verified miss-path zero set@13 and displayFlagAnim helper@1-33
                new(8516693, 8522658), // verified displayFlagAnim@8-17
                new(8512094, 8516692), // verified Torpedo/MissH$ setup and routing
            ]),
            new CoverageAnchor(BattlePhase.AirBattle, "AirBattle.air-torpedo", "air-torpedo-damage-number", [
                new(LayerDamageStartOffset, LayerDamageEndOffset), // verified shared BattleScene layer shake/combo display slice
            ], SignalGroup: LayerDamageSignalGroup),
            new CoverageAnchor(BattlePhase.AirBattle, "AirBattle.air-damage-number", "air-damage-number",
                [
                    new(LayerDamageStartOffset, LayerDamageEndOffset), // verified shared BattleScene layer shake/combo display slice
                ], SignalGroup: LayerDamageSignalGroup, OccurrenceRanges: null),

            // AppCommon/main.js@8949046-8956115
            new CoverageAnchor(BattlePhase.SupportAttack, "Support.support-deck-cutin", "support-deck-cutin", [
                new(9874610, 9882165), // combat support cut-in exact action, AppCommon/main.js@9874610-9882165
                new(9269745, 9282490), // verified enemy-battle return setup/current-map-info target, AppCommon/main.js@9269745-9282490
                new(9184640, 9197418), // exact, AppCommon/main.js@9184640-9197418
            ]),
            // AppCommon/main.js@9548936-9555666
            new CoverageAnchor(BattlePhase.SupportAttack, "Support.support-air", "support-air", [
                new(8549365, 8555355), // verified CreateBaku_66_66 flight entry/path@4-265 and miss split@45-49; shared plane/common-flight gateway
                new(8555356, 8561249), // miss-settle animation class family continuation; final false callback handoff is cold source
                new(9269745, 9282490), // verified enemy-battle return setup/current-map-info target; shared start/end entry boundary, AppCommon/main.js@9269745-9282490
                new(9184640, 9197418), // exact, AppCommon/main.js@9184640-9197418
            ]),
            // AppCommon/main.js@9553625-9560589
            new CoverageAnchor(BattlePhase.SupportAttack, "Support.support-asw", "support-asw", [
                new(8555356, 8561249), // miss-settle class prototype/first frame; final false callback handoff is cold source
                new(9269745, 9282490), // verified enemy-battle return setup/current-map-info target; shared start/end entry boundary, AppCommon/main.js@9269745-9282490
                new(9184640, 9197418), // exact, AppCommon/main.js@9184640-9197418
            ]),

            // 4html5prod/js/main.js@1943126-2101779
            new CoverageAnchor(BattlePhase.OpeningAsw, "OpeningAsw.opening-asw-attack", "opening-asw-attack", [
                new(8555356, 8561249), // opening ASW 0xa MissH$ setup and 0x4e before_action
                new(8690049, 8696752), // prototype/final frame family continuation
                new(8946421, 8953410), // verified battle workflow parent; callee support handoffs below
                new(9128708, 9140535), // battle-front and cut-in run/flash@0-28
            ]),
            new CoverageAnchor(BattlePhase.OpeningAsw, "OpeningAsw.opening-asw-damage", "opening-asw-damage", [
                new(8848211, 8856265), // helper physical result and first damage state
                new(8918754, 8937621), // action-listener damage effect and always same-named damage-number handoff@5-24
                new(9184640, 9197418), // supportAttack hit-state animation and root destroy
                new(9269745, 9282490), // verified enemy-battle return setup/current-map-info target
            ]),
            new CoverageAnchor(BattlePhase.OpeningAsw, "OpeningAsw.opening-asw-damage", "opening-asw-damage-number", [
                new(LayerDamageStartOffset, LayerDamageEndOffset), // shared BattleScene layer shake/combo display slice
            ], SignalGroup: LayerDamageSignalGroup),
            new CoverageAnchor(BattlePhase.OpeningAsw, "OpeningAsw.opening-asw-damage", "opening-asw-miss", [
                new(MissDisplayStartOffset, MissDisplayEndOffset), // common ASW/Bomb/AirTorpedo MISS display object surface
            ], SignalGroup: MissDisplaySignalGroup),

            // 4html5prod/js/main.js@1456553-1466315
            new CoverageAnchor(BattlePhase.OpeningTorpedo, "OpeningTorpedo.opening-torpedo", "opening-torpedo", [
                new(8946421, 8953410), // verified battle workflow parent; callee/coverage roles below
                new(9140536, 9149212), // verified Take2 ShowCutIn after Kansaiki score triggers@6-26,@179-299
                new(9172332, 9184639), // cut-in wait/run/flash@26-54
            ], SignalGroup: "torpedo-action"),
            new CoverageAnchor(BattlePhase.OpeningTorpedo, "OpeningTorpedo.opening-torpedo-damage", "opening-torpedo-damage", [
                new(8848211, 8856265), // shared common damage calculation anchor
                new(8918754, 8937621), // opening-torpedo damage effect and always same-named damage-number handoff@5-24
                new(9184640, 9197418), // supportAttack hit-state animation and cleanup
                new(9269745, 9282490), // verified enemy-battle return setup/current-map-info target
            ]),
            new CoverageAnchor(BattlePhase.OpeningTorpedo, "OpeningTorpedo.opening-torpedo-damage", "opening-torpedo-damage-number", [
                new(LayerDamageStartOffset, LayerDamageEndOffset), // shared BattleScene layer shake/combo display slice
            ], SignalGroup: LayerDamageSignalGroup),

            // 4html5prod/js/main.js@1466316-1715167
            new CoverageAnchor(BattlePhase.Shelling, "Shelling.shelling-normal", "shelling-normal", [
                // main.js@8690049-8696752 covers the normal daytime-shelling NormalAttack
                // FrameState classes used by the high-confidence pipeline. Do not broaden this
                // range into the GunFit/other launcher garbage collector; main.js@8716473-8717860
                // is the verified setup-state member rather than the dramatic attack slice.
                new(8690049, 8696752),
                new(8946421, 8953410), // verified battle workflow parent; normal subtask callee below
                new(9105512, 9128707), // verified coordinated fire/air/support family and range noted by Torpedo.class split@5-7
            ]),
            new CoverageAnchor(BattlePhase.Shelling, "Shelling.shelling-normal-action-start", "shelling-normal-action-start", [
                // Exact inlined callee from battle_task_kansaiki_task_plane_hitemR.xml at
                // main.js@8691258-8694031. Offsets are unpadded action-handler starts.
                //
                // GunFit1/GunFit$, GunFit2/GunFit$$, and GunFit3/GunFit$$$ participate
                // in this regular-shelling fast-forward trigger path.
                //
                // 0x13 Fit_StopAllSEandVoice starts at action-handler@1739 and
                // still shifts schedule after the action-start/KML meaning.
                // Keep the OpeningAsw and Torpedo instances separate from this
                // hit/damage-start information offset.
                // main.js@8793486: inlined GunFit FF-fast-forward branch, including scheduleOperations@8793839-8797464.
                // Landing response/arrival scheduling beginning at@8797665 is excluded;
                // damage/miss/RESULT_ENABLED handling from 8797971 is outside this action-start boundary.
                new(8793486, 8797971),
            ], SignalGroup: "shelling-normal-action-start"),
            new CoverageAnchor(BattlePhase.Shelling, "Shelling.shelling-double", "shelling-double", [
                new(8703147, 8710384), // day_cutIn action, target event, and MissH$ setup@7-91
                new(8710385, 8719361), // CutInAttack class and run/flash@7-22
                new(9105512, 9128707), // verified coordinated fire/air/support family and range
            ]),
            new CoverageAnchor(BattlePhase.Shelling, "Shelling.shelling-day-cutin", "shelling-day-cutin", [
                // FF6595D traced the daytime-shelling-specific cut-in action and
                // unpadded narration action-start to these two verified main.js slices.
                new(8703147, 8710384), // day_cutIn action, target event, and MissH$ setup@7-91
                new(8710385, 8719361), // CutInAttack class and run/flash@7-22
            ], SignalGroup: "day-cutin-action"),
            new CoverageAnchor(BattlePhase.Shelling, "Shelling.shelling-carrier-cutin", "shelling-carrier-cutin", [
                // Keep this separate from the other cut-in anchors so narration and
                // correlation can distinguish it without changing VIVID pairing.
                new(9484376, 9492766),
            ], SignalGroup: "carrier-cutin-day"),
            new CoverageAnchor(BattlePhase.Shelling, "Shelling.shelling-carrier", "shelling-carrier", [
                // Exact inlined-callee evidence from battle_task_kansaiki_task_plane_hitemR.xml:
                // isCutInAttack hook@8727318, generic little-kanko direct carrier hit
                // 8727340-8730071, generic big-kanko/CV animation-event direct carrier hit is
                // masked separately by the BKN with the three-frame attacker/target hit group,
                // plus the complete Kansai-family hook/road finder and task-plane hit@8724241-8732097.
                new(8724241, 8732097),
                new(9105512, 9128707), // verified coordinated fire/air/support family and range
            ], SignalGroup: "carrier-shelling"),
            // Exact inlined-callee evidence from battle_task_kansaiki_task_plane_hitemR.xml.
            // main.js@9435174-9447618: navigation-selected Kansai CV cut-in action-start
            // evidence for damage numbers, marks, and later layer states after the
            // shelling-side task plane launches its attack.
            // Later noncombat Kansai-family handlers remain outside the action-start endpoint.
            new CoverageAnchor(BattlePhase.Shelling, "Shelling.shelling-carrier-action-start", "shelling-carrier-action-start", [
                new(9435174, 9447618),
            ], SignalGroup: "carrier-shelling-action-start"),
            new CoverageAnchor(BattlePhase.Shelling, "Shelling.shelling-special", "shelling-special", [
                // Exact inlined-callee evidence from battle_task_kansaiki_task_plane_hitemR.xml at
                // main.js@1621: task_plane StartState SpecialAttack branch, task_plane_hit
                // CutInTriggerEvent setup/notifications/active flag, CutInTriggerEvent withdraw/
                // resume/request/state machine, SpecialAttackBeginState animation listener plus
                // view-error scene hook/state machine, and main.js@1625/1627 notification enqueue.
                new(8864122, 8871975),
                new(8871976, 8879921),
                // main.js@8904670-8912249: opening special-attack landing-boat hook3 branch,
                // audio-map enqueue/flush requests, conditional MissH display, fast shred,
                // visual-timeline appendSub/notifyComplete, and same-row resume scale-down.
                new(8904670, 8912249),
                new(9105512, 9128707),
            ]),
            new CoverageAnchor(BattlePhase.Shelling, "Shelling.shelling-damage", "shelling-damage", [
                new(8848211, 8856265), // shared common damage calculation anchor
                new(8918754, 8937621), // daytime shelling damage effect and always same-named damage-number handoff@5-24
                new(9184640, 9197418), // supportAttack hit-state animation and cleanup
                new(9269745, 9282490), // verified enemy-battle return setup/current-map-info target, main.js@9269745-9282490
            ]),
            new CoverageAnchor(BattlePhase.Shelling, "Shelling.shelling-damage", "shelling-damage-number", [
                new(LayerDamageStartOffset, LayerDamageEndOffset), // shared BattleScene layer shake/combo display slice
            ], SignalGroup: LayerDamageSignalGroup),
            new CoverageAnchor(BattlePhase.Shelling, "Shelling.shelling-damage", "shelling-miss", [
                new(MissDisplayStartOffset, MissDisplayEndOffset), // common ASW/Bomb/AirTorpedo MISS display object surface
            ], SignalGroup: MissDisplaySignalGroup),
            // 4html5prod/js/main.js@1715168-1985570
            new CoverageAnchor(BattlePhase.Torpedo, "Torpedo.torpedo-launch", "torpedo-launch", [
                new(9140536, 9149212), // opening torpedo role verified; cut-in wait/run/flash@26-54; launch shared below
                new(9172332, 9184639), // torpedo animation classes only, not caller
            ], SignalGroup: "torpedo-action"),
            // 4html5prod/js/main.js@1715168-1985570
            new CoverageAnchor(BattlePhase.Torpedo, "Torpedo.torpedo-damage", "torpedo-damage", [
                new(8848211, 8856265), // shared common damage calculation anchor
                new(8918754, 8937621), // torpedo damage effect and always same-named damage-number handoff@5-24
                new(9184640, 9197418), // supportAttack hit-state animation and cleanup
                new(9269745, 9282490), // verified enemy-battle return setup/current-map-info target
            ]),
            new CoverageAnchor(BattlePhase.Torpedo, "Torpedo.torpedo-damage", "torpedo-damage-number", [
                new(LayerDamageStartOffset, LayerDamageEndOffset), // shared BattleScene layer shake/combo display slice
            ], SignalGroup: LayerDamageSignalGroup),
            new CoverageAnchor(BattlePhase.Torpedo, "Torpedo.torpedo-damage", "torpedo-miss", [
                new(MissDisplayStartOffset, MissDisplayEndOffset), // common ASW/Bomb/AirTorpedo MISS display object surface
            ], SignalGroup: MissDisplaySignalGroup),
            new CoverageAnchor(BattlePhase.Torpedo, "Torpedo.torpedo-special", "torpedo-special", [
                // Exact inlined-callee setup evidence from battle_task_special_torpedo.xml at
                // main.js/task_special_torpedo.xml bridge members 430-437. First entry gate, vertical
                // launch, high-angle hit-effect recovery, and v10.07 fixed effect-label prefix.
                // Publish-dispatch and piggyback construction are separate hook roles.
                new(9172332, 9184639),
            ], SignalGroup: "torpedo-action"),
            // 4html5prod/js/main.js@1945045-1953666, 1725805-1737770, and 1630207-1632827
            new CoverageAnchor(BattlePhase.NightAttack, "NightAttack.night-opening", "night-opening", [
                // verified Take2 ShowCutIn init/load request body before@26-37
                new(9262394, 9269744),
                // verified Take2 notification provider and animation entrypoints@45-56
                new(9282491, 9295274),
            ]),
            new CoverageAnchor(BattlePhase.NightAttack, "NightAttack.night-equipment", "night-equipment", [
                new(9826497, 9843756),
                // verified light cruiser searchlight static updater@17-23
                new(9838531, 9843756),
            ]),
            // Exact cut-in execution path from
            // battle_task_night_iju_damage_shifukuR_request.xml (main.js bridge
            // members 269-285), minus external destroy/result tails.
            new CoverageAnchor(BattlePhase.NightAttack, "NightAttack.night-cutin", "night-cutin", [
                new(8918754, 8937621), // verified action handler@5-24
                new(9184640, 9197418), // verified cut-in cleanup/final state@273-281
                new(9269745, 9282490), // verified enemy-battle return setup/current-map-info target
                new(9492767, 9500731),
                new(9719588, 9729497),
            ]),
            new CoverageAnchor(BattlePhase.NightAttack, "NightAttack.night-carrier-cutin", "night-carrier-cutin", [
                new(9492767, 9500731), // verified carrier/regular night-cutin split and crew-repeat exclusion
            ], SignalGroup: "carrier-cutin-night"),
            new CoverageAnchor(BattlePhase.NightAttack, "NightAttack.night-zuiun", "night-zuiun", [
                new(9719588, 9729497), // verified MissH$ cut-in display before battle_task_night_cutin animation start@31-47
            ], SignalGroup: "zuiun-night"),
            new CoverageAnchor(BattlePhase.NightAttack, "NightAttack.night-double", "night-double", [
                new(8710385, 8719361), // verified night run/flash@32-38
            ]),
            new CoverageAnchor(BattlePhase.NightAttack, "NightAttack.night-damage", "night-damage", [
                new(8710385, 8719361), // night run/flash@32-38
                new(8848211, 8856265), // shared common damage calculation anchor
                new(8918754, 8937621), // night damage effect and always same-named damage-number handoff@5-24
                new(9184640, 9197418), // supportAttack hit-state animation and cleanup
                new(9269745, 9282490), // verified enemy-battle return setup/current-map-info target
            ]),
            new CoverageAnchor(BattlePhase.NightAttack, "NightAttack.night-damage", "night-damage-number", [
                new(LayerDamageStartOffset, LayerDamageEndOffset), // shared BattleScene layer shake/combo display slice
            ], SignalGroup: LayerDamageSignalGroup),
            new CoverageAnchor(BattlePhase.NightAttack, "NightAttack.night-damage", "night-miss", [
                new(MissDisplayStartOffset, MissDisplayEndOffset), // common ASW/Bomb/AirTorpedo MISS action-start display surface
            ], SignalGroup: MissDisplaySignalGroup),
        };

        /// <summary>
        /// The script query and hash travel with the anchors, because matching accepts a frame only
        /// against the identity its anchors were built for.
        /// </summary>
        private sealed record CoverageCatalog(
            IReadOnlyList<CoverageAnchor> Anchors,
            string ScriptQuery,
            string ScriptSha256);

        /// <summary>
        /// One expected display path for a phase. Ranges decide matching and occurrences;
        /// OccurrenceRanges, when set, only feed the marker count.
        /// </summary>
        private sealed record CoverageAnchor(
            BattlePhase Phase,
            string AnchorId,
            string Subtask,
            IReadOnlyList<CoverageAnchorRange> Ranges,
            string? SignalGroup = null,
            IReadOnlyList<CoverageAnchorRange>? OccurrenceRanges = null) {
            /// <summary>
            /// The key that lifecycle grouping uses: anchors sharing a signal group pulse as one
            /// signal; ungrouped anchors stay separate by id.
            /// </summary>
            public string SignalKey { get; } = SignalGroup ?? AnchorId;
        }

        /// <summary>
        /// Nothing here validates the bounds. BuildAnchors filters contract ranges before
        /// constructing them, and the runtime ranges come from the constants above.
        /// </summary>
        private sealed record CoverageAnchorRange(int StartOffset, int EndOffset) {
            /// <summary>
            /// Containment is not overlap: the frame must sit wholly inside, with both ends
            /// inclusive. For range 100-200, frame 100-200 matches, but 150-210 and 90-150 do not.
            /// </summary>
            public bool Contains(int startOffset, int endOffset)
                => startOffset >= StartOffset && endOffset <= EndOffset;
        }

        /// <summary>
        /// Unlike DiagnoseMatches, this takes the raw frames as given and never rebuilds them from
        /// function ranges. It scores only the one phase, so the caller-order precedence used there
        /// does not apply.
        /// </summary>
        public static int CountOccurrences(BattlePhase phase, IReadOnlyList<V8MainScriptCoverageFrame> frames) {
            var catalog = CurrentCatalog();
            var count = 0;
            // Anchors of other phases are skipped. A frame that falls only in another phase's
            // ranges adds nothing to this count.
            foreach (var anchor in catalog.Anchors) {
                if (anchor.Phase != phase)
                    continue;

                // Takes the maximum over the phase's anchors, not the sum. Anchors with
                // occurrences 3 and 5 give 5, and a phase with no matching anchor gives 0.
                count = Math.Max(count, CountOccurrences(anchor, frames, catalog.ScriptQuery, catalog.ScriptSha256));
            }

            // Returns 0 both when the phase has no anchor and when every contained frame had Delta
            // 0 or below.
            return count;
        }

        /// <summary>
        /// With no function ranges, the raw frames are matched as given.
        /// </summary>
        public static IReadOnlyList<BattleTimelineCoverageAnchorMatch> FindMatches(IReadOnlyList<BattlePhase> phases, IReadOnlyList<V8MainScriptCoverageFrame> frames) {
            return DiagnoseMatches(phases, frames, Array.Empty<V8MainScriptCoverageFunction>()).Matches;
        }

        /// <summary>
        /// When any function range has executed, the rebuilt frames replace the given ones
        /// entirely, as BuildEffectiveCoverageFrames describes.
        /// </summary>
        public static IReadOnlyList<BattleTimelineCoverageAnchorMatch> FindMatches(
            IReadOnlyList<BattlePhase> phases,
            IReadOnlyList<V8MainScriptCoverageFrame> frames,
            IReadOnlyList<V8MainScriptCoverageFunction> functions) {
            return DiagnoseMatches(phases, frames, functions).Matches;
        }

        /// <summary>
        /// Same as the full overload with an empty function list, so raw frames are used.
        /// </summary>
        public static BattleTimelineCoverageMatchDiagnostics DiagnoseMatches(IReadOnlyList<BattlePhase> phases, IReadOnlyList<V8MainScriptCoverageFrame> frames) {
            return DiagnoseMatches(phases, frames, Array.Empty<V8MainScriptCoverageFunction>());
        }

        /// <summary>
        /// Both FindMatches overloads return just the Matches of this result, so any change to
        /// matching here changes what they return.
        /// </summary>
        public static BattleTimelineCoverageMatchDiagnostics DiagnoseMatches(
            IReadOnlyList<BattlePhase> phases,
            IReadOnlyList<V8MainScriptCoverageFrame> frames,
            IReadOnlyList<V8MainScriptCoverageFunction> functions) {
            // Frames are rebuilt from function ranges first, so every counter below describes the
            // effective frames, not necessarily the caller's list.
            var effectiveFrames = BuildEffectiveCoverageFrames(frames, functions);
            // Nothing can match without phases or frames. The catalog is still loaded so the
            // diagnostics can show which query and hash were expected, and each reason is recorded
            // once.
            if (phases.Count == 0 || effectiveFrames.Count == 0) {
                var emptyCatalog = CurrentCatalog();
                var reasonCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                if (phases.Count == 0)
                    reasonCounts["no-expected-anchor-phase"] = 1;
                if (effectiveFrames.Count == 0)
                    reasonCounts["no-coverage-frames"] = 1;
                // In this early return the frame count is still the effective count. Every script
                // and anchor counter is 0 because no frame was inspected, even when frames were
                // present and only phases were empty.
                return new BattleTimelineCoverageMatchDiagnostics(
                    phases.Select(phase => phase.ToString()).ToArray(),
                    Array.Empty<string>(),
                    emptyCatalog.ScriptQuery,
                    emptyCatalog.ScriptSha256,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    effectiveFrames.Count,
                    0,
                    0,
                    0,
                    0,
                    0,
                    0,
                    0,
                    reasonCounts,
                    Array.Empty<BattleTimelineCoverageAnchorMatch>());
            }

            // Loaded once and passed down, so the identity checks, the counters and the matches
            // all use one query, hash and anchor set for the whole call.
            var catalog = CurrentCatalog();
            // This set is only for membership tests. The order and any repeats in phases still
            // drive the precedence loop below.
            var expectedPhaseSet = phases.ToHashSet();
            // Distinct, ordinal ids. Several anchors share an id with different subtasks, such as
            // shelling-damage and shelling-miss, so ids alone do not identify anchors.
            var expectedAnchorIds = catalog.Anchors
                .Where(anchor => expectedPhaseSet.Contains(anchor.Phase))
                .Select(anchor => anchor.AnchorId)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            var ignoredReasonCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            // The phases were given, but the catalog has no anchor for any of them, for example
            // when the contract fell back to the empty catalog.
            if (expectedAnchorIds.Length == 0)
                Increment(ignoredReasonCounts, "no-expected-anchor-phase");
            var mainScriptCoverageFrameCount = 0;
            var expectedMainScriptUrlFrameCount = 0;
            var scriptQueryCoverageFrameCount = 0;
            var scriptSha256CoverageFrameCount = 0;
            var scriptSha256MismatchCoverageFrameCount = 0;
            // This loop only fills counters and reasons and filters nothing. Matching below
            // re-applies IsSupportedMainScript to every effective frame.
            foreach (var frame in effectiveFrames) {
                // A wrong label and a wrong path share one reason key, so the count cannot tell
                // them apart.
                if (!string.Equals(frame.ScriptLabel, "main.js", StringComparison.OrdinalIgnoreCase))
                    Increment(ignoredReasonCounts, "script-url-mismatch");
                else {
                    mainScriptCoverageFrameCount++;
                    // Only frames with the main.js label reach the path test, so
                    // mainScriptCoverageFrameCount includes frames later rejected for their path.
                    if (!IsExpectedMainScriptUrl(frame.ScriptUrl)) {
                        Increment(ignoredReasonCounts, "script-url-mismatch");
                        continue;
                    }
                    // Counts frames that passed both label and path, before any hash or query
                    // test.
                    expectedMainScriptUrlFrameCount++;
                    // Set only by a hash match. It keeps a hash-verified frame whose URL lacks the
                    // query from being counted as a query mismatch.
                    var hasVerifiedScriptHash = false;
                    // The hash is compared only when both sides have one; a frame without a hash
                    // falls through to the query test.
                    if (HasExpectedScriptSha256(catalog.ScriptSha256) && HasObservedScriptSha256(frame)) {
                        if (ScriptSha256Matches(frame, catalog.ScriptSha256)) {
                            scriptSha256CoverageFrameCount++;
                            hasVerifiedScriptHash = true;
                        } else {
                            scriptSha256MismatchCoverageFrameCount++;
                            Increment(ignoredReasonCounts, "script-sha256-mismatch");
                        }
                    }
                    // A frame with a mismatched hash is still counted here if its URL carries the
                    // query, yet IsSupportedMainScript rejects it because the hash wins. These
                    // counters are therefore not exclusive.
                    if (frame.ScriptUrl.Contains(catalog.ScriptQuery, StringComparison.Ordinal))
                        scriptQueryCoverageFrameCount++;
                    else if (!hasVerifiedScriptHash)
                        Increment(ignoredReasonCounts, "script-query-mismatch");
                }
            }
            var anchorPhaseMatchedFrameCount = 0;
            var anchorPhaseMismatchFrameCount = 0;
            // This walks every catalog anchor, not only those of the expected phases. That is how
            // frames landing only in other phases' anchors show up as expected-phase-mismatch.
            foreach (var anchor in catalog.Anchors) {
                // Frames are counted per anchor, and many ranges are shared between anchors. One
                // frame in a shared slice adds once for every anchor containing it, so these
                // totals can exceed the frame count.
                var matchedFrames = CountMatchedFrames(anchor.Ranges, effectiveFrames, catalog.ScriptQuery, catalog.ScriptSha256);
                // An anchor with no contained frame adds to neither total.
                if (matchedFrames == 0)
                    continue;

                // Membership goes through the set, so repeated phases change nothing here.
                if (expectedPhaseSet.Contains(anchor.Phase))
                    anchorPhaseMatchedFrameCount += matchedFrames;
                else
                    anchorPhaseMismatchFrameCount += matchedFrames;
            }
            // Reported only when some frame carried the query, so hash-only acceptance with no
            // query never yields this reason.
            if (scriptQueryCoverageFrameCount > 0 && anchorPhaseMatchedFrameCount == 0)
                Increment(ignoredReasonCounts, "no-range-overlap");
            // Assigned rather than incremented. The value is the summed frame-per-anchor count, so
            // one frame in a slice shared by three unexpected anchors adds 3.
            if (anchorPhaseMismatchFrameCount > 0)
                ignoredReasonCounts["expected-phase-mismatch"] = anchorPhaseMismatchFrameCount;

            // Keep catalog phase precedence: the first expected phase with any
            // matching anchor supplies all matches.
            List<BattleTimelineCoverageAnchorMatch>? matches = null;
            // Caller order decides precedence: the first phase in phases that has any anchor with
            // a positive occurrence supplies every match, and later phases are skipped even if
            // they also match. With phases [Shelling, Torpedo], where both match, only Shelling
            // anchors are returned.
            foreach (var phase in phases) {
                // Within a phase, anchors are visited in catalog order. Contract anchors therefore
                // come before the runtime ones, and matches keep that order.
                foreach (var anchor in catalog.Anchors) {
                    if (anchor.Phase != phase)
                        continue;

                    var occurrences = CountOccurrences(anchor, effectiveFrames, catalog.ScriptQuery, catalog.ScriptSha256);
                    // Occurrences is a max delta, so only anchors with at least one contained,
                    // executed frame are added.
                    if (occurrences <= 0)
                        continue;

                    // FindMatchedFrames re-walks the frames with the same identity and containment
                    // rules. Its hits are therefore exactly the frames behind the occurrence
                    // count, each listed once.
                    var matchedFrames = FindMatchedFrames(anchor, effectiveFrames, catalog.ScriptQuery, catalog.ScriptSha256);
                    (matches ??= new List<BattleTimelineCoverageAnchorMatch>()).Add(new BattleTimelineCoverageAnchorMatch(
                        anchor.Phase,
                        anchor.AnchorId,
                        anchor.Subtask,
                        anchor.SignalKey,
                        occurrences,
                        CountMarkerOccurrences(anchor, effectiveFrames, catalog.ScriptQuery, catalog.ScriptSha256, occurrences),
                        matchedFrames));
                }

                // Stops after the first phase that produced matches.
                if (matches is not null)
                    break;
            }

            // Only the first 8 distinct non-blank URLs, script ids and hashes are reported. Hashes
            // are de-duplicated ignoring case, while URLs and ids use ordinal comparison.
            return new BattleTimelineCoverageMatchDiagnostics(
                phases.Select(phase => phase.ToString()).ToArray(),
                expectedAnchorIds,
                catalog.ScriptQuery,
                catalog.ScriptSha256,
                effectiveFrames.Select(frame => frame.ScriptUrl).Where(url => !string.IsNullOrWhiteSpace(url)).Distinct(StringComparer.Ordinal).Take(8).ToArray(),
                effectiveFrames.Select(frame => frame.ScriptId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).Take(8).ToArray(),
                effectiveFrames.Select(frame => frame.ScriptSha256).Where(sha256 => !string.IsNullOrWhiteSpace(sha256)).Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToArray(),
                effectiveFrames.Count,
                mainScriptCoverageFrameCount,
                expectedMainScriptUrlFrameCount,
                scriptQueryCoverageFrameCount,
                scriptSha256CoverageFrameCount,
                scriptSha256MismatchCoverageFrameCount,
                anchorPhaseMatchedFrameCount,
                matches?.Count ?? 0,
                ignoredReasonCounts,
                matches ?? new List<BattleTimelineCoverageAnchorMatch>());
        }

        /// <summary>
        /// Turns executed function ranges into frames. The result is either the caller's frames or
        /// the rebuilt ones, never a mix of both.
        /// </summary>
        private static IReadOnlyList<V8MainScriptCoverageFrame> BuildEffectiveCoverageFrames(
            IReadOnlyList<V8MainScriptCoverageFrame> frames,
            IReadOnlyList<V8MainScriptCoverageFunction> functions) {
            // With no functions the caller's list itself is returned, not a copy.
            if (functions.Count == 0)
                return frames;

            // Created lazily. If no function has an executed range it stays null, and the raw
            // frames are returned unchanged.
            List<V8MainScriptCoverageFrame>? functionFrames = null;
            foreach (var function in functions) {
                // Each rebuilt frame takes its script label, URL, id and hash from its function,
                // so the later identity checks judge every range by its function's script.
                foreach (var range in function.Ranges) {
                    // Ranges with Delta zero or below did not run in the sampled window, so they
                    // never become frames and cannot raise any occurrence count.
                    if (range.Delta <= 0)
                        continue;

                    (functionFrames ??= new List<V8MainScriptCoverageFrame>()).Add(new V8MainScriptCoverageFrame(
                        function.FunctionName,
                        function.ScriptLabel,
                        range.StartOffset,
                        range.EndOffset,
                        range.Delta,
                        range.Count,
                        function.ScriptUrl,
                        function.ScriptId,
                        function.ScriptSha256));
                }
            }

            // When function ranges give at least one executed range, those frames replace the raw
            // frames entirely, so callers see one frame per executed function range. They are
            // ordered by Delta descending, then StartOffset: deltas 2@500, 5@900 and 2@100 come
            // out as 5@900, 2@100, 2@500.
            return functionFrames is { Count: > 0 }
                ? functionFrames.OrderByDescending(frame => frame.Delta).ThenBy(frame => frame.StartOffset).ToArray()
                : frames;
        }

        /// <summary>
        /// The contract needs a non-blank query and at least one entry. Otherwise, or if every
        /// entry is filtered out, the catalog is empty, uses the sentinel query and has a blank
        /// hash, so nothing can match.
        /// </summary>
        private static CoverageCatalog CurrentCatalog() {
            // Nothing is cached. Every call rebuilds the catalog, including the runtime anchors,
            // from the current contract document.
            var contract = BattleAnimationDurations.Current.Document.BattleTimelineCoverage;
            // Both conditions are required. A query with no entries, or entries with a blank
            // query, falls to the sentinel catalog, and the contract hash is then never consulted.
            if (!string.IsNullOrWhiteSpace(contract.ScriptQuery) && contract.Anchors.Count > 0) {
                var anchors = BuildAnchors(contract.Anchors);
                if (anchors.Count > 0)
                    return new CoverageCatalog(anchors, contract.ScriptQuery, contract.ScriptSha256);
            }

            // With no anchors, nothing matches even when a frame's URL carries the sentinel query.
            // The query and blank hash are still there so diagnostics have values to report.
            return new CoverageCatalog(
                Array.Empty<CoverageAnchor>(),
                MissingKcrCommonScriptQuery,
                string.Empty);
        }

        /// <summary>
        /// Turns contract entries into anchors. It drops any entry with an unknown phase, a blank
        /// id or subtask, no usable range, or the miss-display group, then adds the runtime
        /// anchors.
        /// </summary>
        private static IReadOnlyList<CoverageAnchor> BuildAnchors(IReadOnlyList<BattleTimelineCoverageAnchorEntry> entries) {
            List<CoverageAnchor>? anchors = null;
            foreach (var entry in entries) {
                // Phase names parse case-insensitively. Unknown names skip the entry instead of
                // failing the whole catalog.
                if (!Enum.TryParse<BattlePhase>(entry.Phase, ignoreCase: true, out var phase))
                    continue;
                // A blank id or subtask skips the entry. These fields key the matches and the
                // duplicate checks for runtime anchors.
                if (string.IsNullOrWhiteSpace(entry.AnchorId) || string.IsNullOrWhiteSpace(entry.Subtask))
                    continue;

                // Negative starts and ranges where End is not past Start are discarded. Because
                // Contains treats End as inclusive, a contract range 10-20 accepts a frame 10-20.
                var ranges = entry.Ranges
                    .Where(range => range.Start >= 0 && range.End > range.Start)
                    .Select(range => new CoverageAnchorRange(range.Start, range.End))
                    .ToArray();
                // An entry whose ranges were all discarded is skipped rather than kept as an
                // anchor that could never match.
                if (ranges.Length == 0)
                    continue;

                // Contract entries in the miss-display group are always dropped, so a catalog
                // built from the contract never holds a MISS anchor, whatever the contract lists.
                if (string.Equals(entry.SignalGroup, MissDisplaySignalGroup, StringComparison.Ordinal))
                    continue;
                (anchors ??= new List<CoverageAnchor>()).Add(new CoverageAnchor(
                    phase,
                    entry.AnchorId,
                    entry.Subtask,
                    ranges,
                    string.IsNullOrWhiteSpace(entry.SignalGroup) ? null : entry.SignalGroup));
            }

            // Runtime anchors are appended after contract anchors, so contract anchors come first
            // in match order within a phase. These run even when no entry survived filtering, so
            // the result is non-empty whenever the contract has a query and any entries.
            AddRuntimeAirBattleResultHitAnchor(ref anchors);
            // The air result-hit anchor is appended before the two Kansaiki anchors, which fixes
            // their relative order in match output.
            AddRuntimeShellingKansaikiActionStartAnchors(ref anchors);
            return anchors ?? new List<CoverageAnchor>();
        }

        /// <summary>
        /// This runs before the Kansaiki anchors are added. A contract anchor with the same id but
        /// another signal key does not stop it, so both then sit in AirBattle side by side.
        /// </summary>
        private static void AddRuntimeAirBattleResultHitAnchor(ref List<CoverageAnchor>? anchors) {
            // Skipped when the contract already has an AirBattle air-damage-number anchor keyed to
            // the result-hit group. Unlike the generic helper, this check ignores Subtask.
            if (anchors is not null && anchors.Any(anchor =>
                    anchor.Phase == BattlePhase.AirBattle
                    && string.Equals(anchor.AnchorId, "AirBattle.air-damage-number", StringComparison.Ordinal)
                    && string.Equals(anchor.SignalKey, AirBattleResultHitSignalGroup, StringComparison.Ordinal)))
                return;

            (anchors ??= new List<CoverageAnchor>()).Add(new CoverageAnchor(
                BattlePhase.AirBattle,
                "AirBattle.air-damage-number",
                AirBattleResultHitSignalGroup,
                [
                    new CoverageAnchorRange(
                        LayerExplosionDamageExplosionStartOffset,
                        LayerExplosionDamageExplosionEndOffset),
                    new CoverageAnchorRange(
                        LayerExplosionWaterColumnStartOffset,
                        LayerExplosionWaterColumnEndOffset),
                ],
                AirBattleResultHitSignalGroup));
        }

        /// <summary>
        /// Both anchors reuse the one Kansaiki range 8479211-8487100 but differ in id, subtask and
        /// signal group. AddRuntimeCoverageAnchor checks each on its own, so one may be added while
        /// the other is skipped.
        /// </summary>
        private static void AddRuntimeShellingKansaikiActionStartAnchors(ref List<CoverageAnchor>? anchors) {
            AddRuntimeCoverageAnchor(
                ref anchors,
                BattlePhase.Shelling,
                "Shelling.shelling-normal-action-start",
                "shelling-kansaiki-action-start",
                "shelling-normal-action-start",
                [
                    new CoverageAnchorRange(
                        PhaseAttackKansaikiTaskPlaneStartOffset,
                        PhaseAttackKansaikiTaskPlaneEndOffset),
                ]);
            AddRuntimeCoverageAnchor(
                ref anchors,
                BattlePhase.Shelling,
                "Shelling.shelling-carrier-action-start",
                "shelling-carrier-kansaiki-action-start",
                "carrier-shelling-action-start",
                [
                    new CoverageAnchorRange(
                        PhaseAttackKansaikiTaskPlaneStartOffset,
                        PhaseAttackKansaikiTaskPlaneEndOffset),
                ]);
        }

        /// <summary>
        /// Adds the anchor only when no existing one has the same phase, id, subtask and signal
        /// key. The ranges are stored as given, without the filtering that contract ranges get.
        /// </summary>
        private static void AddRuntimeCoverageAnchor(
            ref List<CoverageAnchor>? anchors,
            BattlePhase phase,
            string anchorId,
            string subtask,
            string signalGroup,
            IReadOnlyList<CoverageAnchorRange> ranges) {
            // All four fields must match to skip, so a contract anchor that differs only in
            // subtask or signal group still gets a runtime twin beside it.
            if (anchors is not null && anchors.Any(anchor =>
                    anchor.Phase == phase
                    && string.Equals(anchor.AnchorId, anchorId, StringComparison.Ordinal)
                    && string.Equals(anchor.Subtask, subtask, StringComparison.Ordinal)
                    && string.Equals(anchor.SignalKey, signalGroup, StringComparison.Ordinal)))
                return;

            (anchors ??= new List<CoverageAnchor>()).Add(new CoverageAnchor(
                phase,
                anchorId,
                subtask,
                ranges,
                signalGroup));
        }

        /// <summary>
        /// Uses the anchor's Ranges only. OccurrenceRanges never affect occurrences or matching.
        /// </summary>
        private static int CountOccurrences(CoverageAnchor anchor, IReadOnlyList<V8MainScriptCoverageFrame> frames, string scriptQuery, string scriptSha256) =>
            CountOccurrences(anchor.Ranges, frames, scriptQuery, scriptSha256);

        /// <summary>
        /// Records each contained frame once, even if several of the anchor's ranges hold it. The
        /// hits keep frame order, so after BuildEffectiveCoverageFrames they run largest delta
        /// first.
        /// </summary>
        private static IReadOnlyList<BattleTimelineCoverageFrameHit> FindMatchedFrames(CoverageAnchor anchor, IReadOnlyList<V8MainScriptCoverageFrame> frames, string scriptQuery, string scriptSha256) {
            // Created lazily. DiagnoseMatches calls this only after a positive occurrence count,
            // which needs at least one supported contained frame, so the list it gets there is
            // never empty.
            List<BattleTimelineCoverageFrameHit>? hits = null;
            foreach (var frame in frames) {
                if (!IsSupportedMainScript(frame, scriptQuery, scriptSha256))
                    continue;

                foreach (var range in anchor.Ranges) {
                    if (!range.Contains(frame.StartOffset, frame.EndOffset))
                        continue;

                    (hits ??= new List<BattleTimelineCoverageFrameHit>()).Add(new BattleTimelineCoverageFrameHit(
                        frame.FunctionName,
                        frame.ScriptUrl,
                        frame.ScriptId,
                        frame.ScriptSha256,
                        frame.StartOffset,
                        frame.EndOffset,
                        frame.Delta,
                        frame.Count));
                    // Stops at the first containing range, so a frame inside two overlapping
                    // ranges of one anchor yields one hit, not two.
                    break;
                }
            }

            return hits ?? new List<BattleTimelineCoverageFrameHit>();
        }

        /// <summary>
        /// With no OccurrenceRanges, damage-number and air result-hit anchors report the coverage
        /// delta, floored at 1, as their marker count; every other anchor reports 1. Anchors built
        /// from the contract or added at runtime never set OccurrenceRanges here.
        /// </summary>
        private static int CountMarkerOccurrences(CoverageAnchor anchor, IReadOnlyList<V8MainScriptCoverageFrame> frames, string scriptQuery, string scriptSha256, int coverageDelta) {
            var markerRanges = anchor.OccurrenceRanges;
            if (markerRanges is null || markerRanges.Count == 0) {
                // The test is on SignalKey, so a contract anchor whose signal group is
                // "damage-number" or "air-result-hit" also gets delta-based markers, whatever its
                // id. An occurrence count of 4 then gives 4 markers.
                if (string.Equals(anchor.SignalKey, LayerDamageSignalGroup, StringComparison.Ordinal)
                    || string.Equals(anchor.SignalKey, AirBattleResultHitSignalGroup, StringComparison.Ordinal))
                    return Math.Max(1, coverageDelta);

                return 1;
            }

            // With marker ranges present, the count is their own max delta, floored at 1, so a
            // match always reports at least one marker even when no frame falls in those ranges.
            var markerCount = CountOccurrences(markerRanges, frames, scriptQuery, scriptSha256);
            return Math.Max(1, markerCount);
        }

        /// <summary>
        /// Occurrences are the largest Delta among contained frames, not a sum. Frames with deltas
        /// 2 and 3 inside one anchor give 3. The inner break lets a frame inside several ranges of
        /// the same anchor count only once.
        /// </summary>
        private static int CountOccurrences(IReadOnlyList<CoverageAnchorRange> ranges, IReadOnlyList<V8MainScriptCoverageFrame> frames, string scriptQuery, string scriptSha256) {
            // Starting at 0 means a contained frame with Delta 0 or below adds nothing. Raw frames
            // are not filtered by Delta, so such a frame still counts in CountMatchedFrames and
            // FindMatchedFrames while this returns 0. DiagnoseMatches then reports a phase-matched
            // frame but produces no match, and it does not record no-range-overlap either.
            var maxDelta = 0;
            foreach (var frame in frames) {
                if (!IsSupportedMainScript(frame, scriptQuery, scriptSha256))
                    continue;

                foreach (var range in ranges) {
                    if (!range.Contains(frame.StartOffset, frame.EndOffset))
                        continue;

                    maxDelta = Math.Max(maxDelta, frame.Delta);
                    break;
                }
            }

            return maxDelta;
        }

        /// <summary>
        /// Counts frames, not deltas. One frame with delta 7 counts as 1 here but as 7 in
        /// CountOccurrences.
        /// </summary>
        private static int CountMatchedFrames(IReadOnlyList<CoverageAnchorRange> ranges, IReadOnlyList<V8MainScriptCoverageFrame> frames, string scriptQuery, string scriptSha256) {
            var matchedFrames = 0;
            foreach (var frame in frames) {
                if (!IsSupportedMainScript(frame, scriptQuery, scriptSha256))
                    continue;

                foreach (var range in ranges) {
                    if (!range.Contains(frame.StartOffset, frame.EndOffset))
                        continue;

                    matchedFrames++;
                    break;
                }
            }

            return matchedFrames;
        }

        /// <summary>
        /// Frames must carry the main.js label and the expected path. When both catalog and frame
        /// have a hash, the hash alone decides and the query is ignored. Otherwise the URL must
        /// contain the catalog query. With the empty catalog the hash is blank, so only the query
        /// test applies.
        /// </summary>
        private static bool IsSupportedMainScript(V8MainScriptCoverageFrame frame, string scriptQuery, string scriptSha256) {
            // The label is compared ignoring case, so "MAIN.JS" passes. The label alone is not
            // enough, because the path must also match.
            if (!string.Equals(frame.ScriptLabel, "main.js", StringComparison.OrdinalIgnoreCase)
                || !IsExpectedMainScriptUrl(frame.ScriptUrl))
                return false;

            // Once the hash decides, a matching hash accepts the frame even when the URL lacks the
            // query, and a mismatch rejects it even when the URL carries the query.
            if (HasExpectedScriptSha256(scriptSha256) && HasObservedScriptSha256(frame))
                return ScriptSha256Matches(frame, scriptSha256);

            // The query test is ordinal and so case-sensitive, unlike the label and path tests.
            // The query is never blank here, because CurrentCatalog supplies either a non-blank
            // contract query or the sentinel.
            return frame.ScriptUrl.Contains(scriptQuery, StringComparison.Ordinal);
        }

        private static bool HasExpectedScriptSha256(string scriptSha256)
            => !string.IsNullOrWhiteSpace(scriptSha256);

        private static bool HasObservedScriptSha256(V8MainScriptCoverageFrame frame)
            => !string.IsNullOrWhiteSpace(frame.ScriptSha256);

        /// <summary>
        /// Ignoring case lets an upper-case and a lower-case spelling of the same hash match.
        /// </summary>
        private static bool ScriptSha256Matches(V8MainScriptCoverageFrame frame, string scriptSha256)
            => string.Equals(frame.ScriptSha256, scriptSha256, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// An absolute URL must have exactly this path, ignoring case. Anything unparseable falls
        /// back to a substring test, which also accepts a longer path that contains it.
        /// </summary>
        private static bool IsExpectedMainScriptUrl(string scriptUrl) {
            // AbsolutePath drops host and query, so any host serving /kcs2/js/main.js passes,
            // whatever its query string. The same file under an extra leading directory fails.
            if (Uri.TryCreate(scriptUrl, UriKind.Absolute, out var uri))
                return string.Equals(uri.AbsolutePath, ExpectedMainScriptPath, StringComparison.OrdinalIgnoreCase);

            // For a relative or unparsable URL the path may sit anywhere in the string. A prefixed
            // path or trailing text still passes here, although it would fail as an absolute URL.
            return scriptUrl.Contains(ExpectedMainScriptPath, StringComparison.OrdinalIgnoreCase);
        }

        private static void Increment(Dictionary<string, int> values, string key) {
            // Adds one to the key, starting at 1 when absent.
            values[key] = values.TryGetValue(key, out var value) ? value + 1 : 1;
        }
    }
}
