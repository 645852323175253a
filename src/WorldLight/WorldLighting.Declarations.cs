/*
 * Shared declarations for the WorldLighting partial class. They are cached shader property IDs,
 * small per-lamp and per-body state records, the GpuLight struct, a table of sweep offsets,
 * comparison delegates used for sorting, and profiler markers. MaskDraw is a sort record. It
 * freezes a renderer's sorting keys, or those of the group it belongs to, when it is created, so a
 * list of draws can be ordered like sorted sprites. Nothing here runs per frame except the
 * comparison delegates, and those only when a sort calls them.
 */
using System;
using System.Collections.Generic;
using static Core.Enums;
using MyBox;
using Player;
using Unity.Collections;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace WorldLight
{
    public partial class WorldLighting : MonoBehaviour
    {
        /// <summary>
        /// Each ID is resolved once, when the type is initialized. The same name always maps to the
        /// same int for the session, so later material, compute and command-buffer calls skip a
        /// string lookup. A name must match the shader property exactly, with its underscore and
        /// case. Setting a name the shader doesn't declare raises no error and has no visible
        /// effect.
        /// </summary>
        private static readonly int LampAtlasId = Shader.PropertyToID("_LampAtlas");
        private static readonly int LampAtlasOutId = Shader.PropertyToID("_LampAtlasOut");
        private static readonly int LampCacheId = Shader.PropertyToID("_LampCache");
        private static readonly int LampIndexId = Shader.PropertyToID("_LampIndex");
        private static readonly int LampRaysId = Shader.PropertyToID("_LampRays");
        private static readonly int MoverShadeId = Shader.PropertyToID("_MoverShade");
        private static readonly int MoverShadeOnId = Shader.PropertyToID("_MoverShadeOn");
        private static readonly int SweepStillId = Shader.PropertyToID("_SweepStill");
        private static readonly int LampBodiesId = Shader.PropertyToID("_LampBodies");
        private static readonly int BodyThrowId = Shader.PropertyToID("_BodyThrow");
        private static readonly int BodyProjectId = Shader.PropertyToID("_BodyProject");
        private static readonly int BodyFootId = Shader.PropertyToID("_BodyFoot");
        private static readonly int BodyTopId = Shader.PropertyToID("_BodyTop");
        private static readonly int BodyWriteId = Shader.PropertyToID("_BodyWrite");
        /// <summary>
        /// "_Shadow" is also requested by ShadowId below, and both fields hold the same int, so
        /// either one addresses the same property.
        /// </summary>
        private static readonly int ShadowBufferId = Shader.PropertyToID("_Shadow");
        /// <summary>
        /// Same string as FlagsId, so both fields hold the same ID.
        /// </summary>
        private static readonly int FlagsBufferId = Shader.PropertyToID("_Flags");
        private static readonly int WorldLightTexId = Shader.PropertyToID("_WorldLightTex");
        private static readonly int WorldRainTexId = Shader.PropertyToID("_WorldRainTex");
        private static readonly int WorldLightRectId = Shader.PropertyToID("_WorldLightRect");
        private static readonly int WorldLightOnId = Shader.PropertyToID("_WorldLightOn");
        private static readonly int WorldSkyLightId = Shader.PropertyToID("_WorldSkyLight");
        private static readonly int WorldLightTexelId = Shader.PropertyToID("_WorldLightTexel");
        private static readonly int WorldSwayTexId = Shader.PropertyToID("_WorldSwayTex");
        private static readonly int WorldSwayId = Shader.PropertyToID("_WorldSway");

        /// <summary>
        /// None is the enum's default value of 0. The tooltips show in the inspector on a field of
        /// this type.
        /// </summary>
        public enum DebugView
        {
            None,
            [Tooltip("What height the light thinks each bit of the screen is - blue low, red high.")]
            Heights,
            [Tooltip("Just the shadows, white where lit.")]
            ShadowsOnly,
            [Tooltip("Plain light, with every hurtbox, weapon hitbox and shield drawn over it.")]
            Collision,
        }

        /// <summary>
        /// Per-lamp state shared by the partial class. key, tile and reach are held as plain
        /// values, and dirty, ready and seen carry the flags and counter the other parts keep.
        /// </summary>
        private sealed class Lamp
        {
            public Vector4 key;
            public bool dirty;
            public bool ready;
            public int seen;
            public float reach;
            /// <summary>
            /// slot and traced both start at -1 rather than the default 0, so an untouched lamp is
            /// distinguishable from one given index 0.
            /// </summary>
            public int slot = -1;
            public int traced = -1;
            public Vector4 tile;
        }

        /// <summary>
        /// Per-body state. The sprites list is created once with the record, and only its contents
        /// change.
        /// </summary>
        private sealed class Body
        {
            public Vector2 ground;
            public int seen;
            /// <summary>
            /// Starts at -10 rather than 0, so a new body doesn't look as if it was last looked at
            /// on time zero.
            /// </summary>
            public float lookedAt = -10f;
            public readonly List<SpriteRenderer> sprites = new List<SpriteRenderer>();
        }

        /// <summary>
        /// Five Vector4 fields, 20 floats or 80 bytes in declaration order. Any buffer this is
        /// copied into must use that stride and field order on both sides.
        /// </summary>
        private struct GpuLight
        {
            public Vector4 position;
            public Vector4 color;
            public Vector4 cone;
            public Vector4 extra;
            public Vector4 tile;
        }

        /// <summary>
        /// The IDs from here on are grouped only by declaration order, and their names are kept
        /// exactly as the shader spells them.
        /// </summary>
        private static readonly int ShiftById = Shader.PropertyToID("_ShiftBy");

        private static readonly int CutMinId = Shader.PropertyToID("_CutMin");

        private static readonly int CutSizeId = Shader.PropertyToID("_CutSize");

        private static readonly int OldGridSizeId = Shader.PropertyToID("_OldGridSize");

        private static readonly int IdMapId = Shader.PropertyToID("_IdMap");

        private static readonly int IdMapCountId = Shader.PropertyToID("_IdMapCount");

        /// <summary>
        /// The _Probe* names form one family of properties, resolved together like the rest.
        /// </summary>
        private static readonly int ProbesId = Shader.PropertyToID("_Probes");

        private static readonly int ProbeDimsId = Shader.PropertyToID("_ProbeDims");

        private static readonly int ProbeSpacingId = Shader.PropertyToID("_ProbeSpacing");

        private static readonly int ProbeHeightsId = Shader.PropertyToID("_ProbeHeights");

        private static readonly int ProbeMinId = Shader.PropertyToID("_ProbeMin");

        private static readonly int ProbeSizeId = Shader.PropertyToID("_ProbeSize");

        private static readonly int ProbeRaysId = Shader.PropertyToID("_ProbeRays");

        private static readonly int ProbeEveryId = Shader.PropertyToID("_ProbeEvery");

        private static readonly int ProbePhaseId = Shader.PropertyToID("_ProbePhase");

        private static readonly int ProbeKeepId = Shader.PropertyToID("_ProbeKeep");

        private static readonly int ProbeTurnId = Shader.PropertyToID("_ProbeTurn");

        private static readonly int ProbeShiftId = Shader.PropertyToID("_ProbeShift");

        private static readonly int ProbeAlbedoId = Shader.PropertyToID("_ProbeAlbedo");

        /// <summary>
        /// Row n holds n+1 offsets, and each row is symmetric about the origin. For example, in the
        /// last row (-0.75, 0.25) pairs with (0.75, -0.25) and (-0.25, -0.75) pairs with (0.25,
        /// 0.75). So every row's offsets average to exactly zero. Indexing past the fourth row
        /// throws.
        /// </summary>
        private static readonly Vector2[][] SweepFrom = new Vector2[][]
        {
            new Vector2[] { Vector2.zero },
            new Vector2[] { new Vector2(-0.5f, 0.25f), new Vector2(0.5f, -0.25f) },
            new Vector2[] { Vector2.zero, new Vector2(-0.7f, 0.35f), new Vector2(0.7f, -0.35f) },
            new Vector2[]
            {
            new Vector2(-0.75f, 0.25f),
            new Vector2(-0.25f, -0.75f),
            new Vector2(0.25f, 0.75f),
            new Vector2(0.75f, -0.25f),
            },
        };

        private static readonly int SunVisId = Shader.PropertyToID("_SunVis");

        private static readonly int SweepOriginId = Shader.PropertyToID("_SweepOrigin");

        private static readonly int SweepWindowId = Shader.PropertyToID("_SweepWindow");

        private static readonly int SweepTempId = Shader.PropertyToID("_SweepTemp");

        /// <summary>
        /// The _Soft* and _SweepBank* IDs, and _SweepBlend, are separate properties. Each must be
        /// set under its own ID.
        /// </summary>
        private static readonly int SunSoftId = Shader.PropertyToID("_SunSoft");
        private static readonly int SunSoftInId = Shader.PropertyToID("_SunSoftIn");
        private static readonly int SoftBankId = Shader.PropertyToID("_SoftBank");
        private static readonly int SoftBankBaseId = Shader.PropertyToID("_SoftBankBase");
        private static readonly int SoftWasId = Shader.PropertyToID("_SoftWas");
        private static readonly int SoftNowId = Shader.PropertyToID("_SoftNow");
        private static readonly int SweepBankAId = Shader.PropertyToID("_SweepBankA");
        private static readonly int SweepBankBId = Shader.PropertyToID("_SweepBankB");
        private static readonly int SweepBlendId = Shader.PropertyToID("_SweepBlend");
        private static readonly int SoftMinId = Shader.PropertyToID("_SoftMin");

        /// <summary>
        /// Compares only x, so two entries with the same x tie. List.Sort is unstable, so tied
        /// entries may come out in either order.
        /// </summary>
        private static readonly Comparison<Vector2Int> ByLineStart = (a, b) => a.x.CompareTo(b.x);

        private static readonly int SunVisInId = Shader.PropertyToID("_SunVisIn");

        private static readonly int ProbesInId = Shader.PropertyToID("_ProbesIn");

        private static readonly int NookInId = Shader.PropertyToID("_NookIn");

        private static readonly int SunSweepsId = Shader.PropertyToID("_SunSweeps");

        private static readonly int SweepStrideId = Shader.PropertyToID("_SweepStride");

        private static readonly int SweepBaseId = Shader.PropertyToID("_SweepBase");

        private static readonly int SweepMajorXId = Shader.PropertyToID("_SweepMajorX");

        private static readonly int SweepFromEndId = Shader.PropertyToID("_SweepFromEnd");

        private static readonly int SweepSlopeId = Shader.PropertyToID("_SweepSlope");

        private static readonly int SweepDropId = Shader.PropertyToID("_SweepDrop");

        private static readonly int SweepLineMinId = Shader.PropertyToID("_SweepLineMin");

        private static readonly int SweepLineCountId = Shader.PropertyToID("_SweepLineCount");

        /// <summary>
        /// The field name drops "Id" from the string, so the shader property is "_MaskId", not
        /// "_Mask".
        /// </summary>
        private static readonly int MaskId = Shader.PropertyToID("_MaskId");

        private static readonly int SwayHeightId = Shader.PropertyToID("_SwayHeight");

        private static readonly int SwaySpeedId = Shader.PropertyToID("_SwaySpeed");

        private static readonly int SwayStrengthId = Shader.PropertyToID("_SwayStrength");

        private static readonly int SwayTimeId = Shader.PropertyToID("_SwayTime");

        private static readonly int SwayKindId = Shader.PropertyToID("_SwayKind");

        private static readonly int SwayPivotId = Shader.PropertyToID("_SwayPivot");

        private static readonly int SwayRemapId = Shader.PropertyToID("_SwayRemap");

        private static readonly int PivotId = Shader.PropertyToID("_Pivot");

        private static readonly int HeightId = Shader.PropertyToID("_Height");

        private static readonly int WindSpeedId = Shader.PropertyToID("_WindSpeed");

        private static readonly int WindStrengthId = Shader.PropertyToID("_WindStrength");

        private static readonly int GridSizeId = Shader.PropertyToID("_GridSize");

        private static readonly int GridOriginId = Shader.PropertyToID("_GridOrigin");

        private static readonly int CellsPerUnitId = Shader.PropertyToID("_CellsPerUnit");

        private static readonly int SliceHeightId = Shader.PropertyToID("_SliceHeight");

        private static readonly int CoarseSizeId = Shader.PropertyToID("_CoarseSize");

        /// <summary>
        /// Equal to ShadowBufferId; two names for one property.
        /// </summary>
        private static readonly int ShadowId = Shader.PropertyToID("_Shadow");

        private static readonly int ViewId = Shader.PropertyToID("_View");

        /// <summary>
        /// Equal to FlagsBufferId.
        /// </summary>
        private static readonly int FlagsId = Shader.PropertyToID("_Flags");

        private static readonly int CoarseId = Shader.PropertyToID("_Coarse");

        private static readonly int KeptShadowId = Shader.PropertyToID("_KeptShadow");

        private static readonly int KeptViewId = Shader.PropertyToID("_KeptView");

        private static readonly int KeptFlagsId = Shader.PropertyToID("_KeptFlags");

        /// <summary>
        /// The _Point*, _Area* and _Box* IDs are looked up by these exact names. Renaming one here
        /// without renaming it in the shader leaves that property unset.
        /// </summary>
        private static readonly int PointsId = Shader.PropertyToID("_Points");

        private static readonly int PointRisesId = Shader.PropertyToID("_PointRises");

        private static readonly int PointRimsId = Shader.PropertyToID("_PointRims");

        private static readonly int AreaMinId = Shader.PropertyToID("_AreaMin");

        private static readonly int AreaSizeId = Shader.PropertyToID("_AreaSize");

        private static readonly int BoxCenterId = Shader.PropertyToID("_BoxCenter");

        private static readonly int BoxAxisId = Shader.PropertyToID("_BoxAxis");

        private static readonly int BoxHalfId = Shader.PropertyToID("_BoxHalf");

        private static readonly int BoxBottomId = Shader.PropertyToID("_BoxBottom");

        private static readonly int BoxTopId = Shader.PropertyToID("_BoxTop");

        private static readonly int PointStartId = Shader.PropertyToID("_PointStart");

        private static readonly int PointCountId = Shader.PropertyToID("_PointCount");

        private static readonly int ShapeId = Shader.PropertyToID("_Shape");

        private static readonly int CenterId = Shader.PropertyToID("_Center");

        private static readonly int RadiusId = Shader.PropertyToID("_Radius");

        private static readonly int DepthId = Shader.PropertyToID("_Depth");

        private static readonly int UpId = Shader.PropertyToID("_Up");

        /// <summary>
        /// _Overhangs, _Winding and the _Other* pair follow the same pattern, one ID per shader
        /// property.
        /// </summary>
        private static readonly int OverhangsId = Shader.PropertyToID("_Overhangs");

        private static readonly int WindingId = Shader.PropertyToID("_Winding");

        private static readonly int OtherStartId = Shader.PropertyToID("_OtherStart");

        private static readonly int OtherCountId = Shader.PropertyToID("_OtherCount");

        private static readonly int RoofPeakId = Shader.PropertyToID("_RoofPeak");

        private static readonly int RoofThicknessId = Shader.PropertyToID("_RoofThickness");

        private static readonly int IsBoxId = Shader.PropertyToID("_IsBox");

        private static readonly int BaseId = Shader.PropertyToID("_Base");

        private static readonly int WallTopId = Shader.PropertyToID("_WallTop");

        private static readonly int UnevenId = Shader.PropertyToID("_Uneven");

        private static readonly int RoofRiseId = Shader.PropertyToID("_RoofRise");

        private static readonly int WallThicknessId = Shader.PropertyToID("_WallThickness");

        private static readonly int FrontStubId = Shader.PropertyToID("_FrontStub");

        private static readonly int RoofTypeId = Shader.PropertyToID("_RoofType");

        private static readonly int HollowId = Shader.PropertyToID("_Hollow");

        private static readonly int VolumeFlagsId = Shader.PropertyToID("_VolumeFlags");

        private static readonly int RoofInViewId = Shader.PropertyToID("_RoofInView");

        private static readonly int RoofCenterId = Shader.PropertyToID("_RoofCenter");

        private static readonly int RoofAxisId = Shader.PropertyToID("_RoofAxis");

        private static readonly int RoofHalfId = Shader.PropertyToID("_RoofHalf");

        /// <summary>
        /// The _Sprite*, _Sway* and _Others IDs are likewise fixed at type initialization and never
        /// change at runtime.
        /// </summary>
        private static readonly int SpriteMaskId = Shader.PropertyToID("_SpriteMask");

        private static readonly int SwayTexId = Shader.PropertyToID("_SwayTex");

        private static readonly int SwayScaleId = Shader.PropertyToID("_SwayScale");

        private static readonly int SpriteCoverId = Shader.PropertyToID("_SpriteCover");

        private static readonly int OthersId = Shader.PropertyToID("_Others");

        private static readonly int FlashPointId = Shader.PropertyToID("_FlashPoint");

        private static readonly int FlashColorId = Shader.PropertyToID("_FlashColor");

        private static readonly int FlashBaseId = Shader.PropertyToID("_FlashBase");

        /// <summary>
        /// _Lights and _LightCount are separate IDs. Code that sets one typically sets the other
        /// alongside it.
        /// </summary>
        private static readonly int LightsId = Shader.PropertyToID("_Lights");

        private static readonly int LightCountId = Shader.PropertyToID("_LightCount");

        private static readonly int SkyOcclusionId = Shader.PropertyToID("_SkyOcclusion");

        private static readonly int ReliefId = Shader.PropertyToID("_Relief");

        private static readonly int ReliefRectId = Shader.PropertyToID("_ReliefRect");

        private static readonly int ReliefCellId = Shader.PropertyToID("_ReliefCell");

        private static readonly int ReliefScaleId = Shader.PropertyToID("_ReliefScale");

        private static readonly int ReliefShadeId = Shader.PropertyToID("_ReliefShade");

        private static readonly int ReliefStepsId = Shader.PropertyToID("_ReliefSteps");

        /// <summary>
        /// _Nook, _NookIn, _NookLow, _NookSize and _NookRadius are five distinct properties that
        /// happen to share a prefix.
        /// </summary>
        private static readonly int NookLowId = Shader.PropertyToID("_NookLow");

        private static readonly int NookId = Shader.PropertyToID("_Nook");

        private static readonly int NookSizeId = Shader.PropertyToID("_NookSize");

        private static readonly int NookRadiusId = Shader.PropertyToID("_NookRadius");

        private static readonly int IndoorLightId = Shader.PropertyToID("_IndoorLight");

        private static readonly int LightShadowStrengthId = Shader.PropertyToID("_LightShadowStrength");

        private static readonly int LightUprightId = Shader.PropertyToID("_LightUpright");

        private static readonly int LightShadowFadeId = Shader.PropertyToID("_LightShadowFade");

        /// <summary>
        /// The string is "_Light", which is different from "_Lights", "_LightTex" and the other
        /// _Light* names.
        /// </summary>
        private static readonly int LightId = Shader.PropertyToID("_Light");

        private static readonly int RainOutId = Shader.PropertyToID("_RainOut");

        private static readonly int HazeStrengthId = Shader.PropertyToID("_HazeStrength");

        private static readonly int HazeStepsId = Shader.PropertyToID("_HazeSteps");

        private static readonly int HazeReachId = Shader.PropertyToID("_HazeReach");

        private static readonly int HazeLightsId = Shader.PropertyToID("_HazeLights");

        private static readonly int HazeDensityId = Shader.PropertyToID("_HazeDensity");

        private static readonly int HazeForwardId = Shader.PropertyToID("_HazeForward");

        private static readonly int HazeShaftsId = Shader.PropertyToID("_HazeShafts");

        /// <summary>
        /// The _Haze*, _Sun*, _Cloud* and _Blur* IDs in this run are plain cached lookups with no
        /// further logic.
        /// </summary>
        private static readonly int LightSizeId = Shader.PropertyToID("_LightSize");

        private static readonly int ViewMinId = Shader.PropertyToID("_ViewMin");

        private static readonly int ViewSizeId = Shader.PropertyToID("_ViewSize");

        private static readonly int SunDirId = Shader.PropertyToID("_SunDir");

        private static readonly int SunElevationId = Shader.PropertyToID("_SunElevation");

        private static readonly int SunColorId = Shader.PropertyToID("_SunColor");

        private static readonly int AmbientId = Shader.PropertyToID("_Ambient");

        private static readonly int ShadowStrengthId = Shader.PropertyToID("_ShadowStrength");

        private static readonly int NightFloorId = Shader.PropertyToID("_NightFloor");

        private static readonly int DebugId = Shader.PropertyToID("_Debug");

        private static readonly int MaxHeightId = Shader.PropertyToID("_MaxHeight");

        private static readonly int TopHeightId = Shader.PropertyToID("_TopHeight");

        private static readonly int HazeSizeId = Shader.PropertyToID("_HazeSize");

        private static readonly int HazeOutId = Shader.PropertyToID("_HazeOut");

        private static readonly int BlurRadiusId = Shader.PropertyToID("_BlurRadius");

        private static readonly int BlurEdgeId = Shader.PropertyToID("_BlurEdge");

        /// <summary>
        /// _AO and _AODirect are distinct. Case and the full suffix matter in the lookup.
        /// </summary>
        private static readonly int AOId = Shader.PropertyToID("_AO");

        private static readonly int AODirectId = Shader.PropertyToID("_AODirect");

        private static readonly int CloudShadowId = Shader.PropertyToID("_CloudShadow");

        private static readonly int CloudCoverId = Shader.PropertyToID("_CloudCover");

        private static readonly int CloudScaleId = Shader.PropertyToID("_CloudScale");

        private static readonly int CloudHeightId = Shader.PropertyToID("_CloudHeight");

        private static readonly int CloudOffsetId = Shader.PropertyToID("_CloudOffset");

        private static readonly int WetId = Shader.PropertyToID("_Wet");

        private static readonly int WetDarkenId = Shader.PropertyToID("_WetDarken");

        private static readonly int SheenId = Shader.PropertyToID("_Sheen");

        private static readonly int BlurStepId = Shader.PropertyToID("_BlurStep");

        private static readonly int BlurSizeId = Shader.PropertyToID("_BlurSize");

        private static readonly int BlurInId = Shader.PropertyToID("_BlurIn");

        private static readonly int BlurOutId = Shader.PropertyToID("_BlurOut");

        private static readonly int LightTexId = Shader.PropertyToID("_LightTex");

        private static readonly int LightScaleId = Shader.PropertyToID("_LightScale");

        private static readonly int SwayToLightId = Shader.PropertyToID("_SwayToLight");

        private static readonly int DustId = Shader.PropertyToID("_Dust");

        private static readonly int DustSpacingId = Shader.PropertyToID("_DustSpacing");

        /// <summary>
        /// _SrcBlend and _DstBlend are set like any other material property through these IDs.
        /// </summary>
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");

        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");

        private static readonly int AddId = Shader.PropertyToID("_Add");

        /// <summary>
        /// The markers are created once. Code wrapped in Begin/End or Auto on a marker shows up
        /// under its name in the Unity Profiler, and unwrapped code shows nothing.
        /// </summary>
        private static readonly ProfilerMarker GatherMarker = new ProfilerMarker("World Light Gather");

        private static readonly ProfilerMarker StillMarker = new ProfilerMarker("World Light Still");

        private static readonly ProfilerMarker MoversMarker = new ProfilerMarker("World Light Movers");

        private static readonly ProfilerMarker LightMarker = new ProfilerMarker("World Light Draw");

        private static readonly ProfilerMarker SignatureMarker = new ProfilerMarker("World Light Signature");

        private static readonly ProfilerMarker SpritesMarker = new ProfilerMarker("World Light Sprites");

        /// <summary>
        /// The _Plan* and _Rim* IDs, and _MaskHole, finish the list. They are resolved the same
        /// way, once at type initialization.
        /// </summary>
        private static readonly int PlanId = Shader.PropertyToID("_Plan");

        private static readonly int SillId = Shader.PropertyToID("_Sill");

        private static readonly int FloorId = Shader.PropertyToID("_Floor");

        private static readonly int BoxArchId = Shader.PropertyToID("_BoxArch");

        private static readonly int RimInId = Shader.PropertyToID("_RimIn");

        private static readonly int RimOutId = Shader.PropertyToID("_RimOut");

        private static readonly int RimHighId = Shader.PropertyToID("_RimHigh");

        private static readonly int HasPlanId = Shader.PropertyToID("_HasPlan");

        private static readonly int PlanFrameId = Shader.PropertyToID("_PlanFrame");

        private static readonly int PlanPixelsId = Shader.PropertyToID("_PlanPixels");

        private static readonly int MaskHoleId = Shader.PropertyToID("_MaskHole");

        /// <summary>
        /// Sorts lights by squared distance from the static _nearFrom, which must be set before the
        /// sort runs. The square root is skipped because it keeps the same order: lights at
        /// distances 3 and 4 compare as 9 and 16. A null or destroyed Light2D gets float.MaxValue
        /// and sorts last.
        /// </summary>
        private static readonly Comparison<Light2D> NearerFirst = (a, b) =>
        {
            var x = a != null ? ((Vector2)a.transform.position - _nearFrom).sqrMagnitude : float.MaxValue;
            var y = b != null ? ((Vector2)b.transform.position - _nearFrom).sqrMagnitude : float.MaxValue;
            return x.CompareTo(y);
        };

        /// <summary>
        /// Pairs a sprite with an integer kind. The struct itself sets no meaning for the kind
        /// values.
        /// </summary>
        private struct Seen
        {
            public SpriteRenderer sprite;
            public int kind;
        }

        /// <summary>
        /// A draw ready for ordering. Its sort keys are captured once in Of and don't follow the
        /// renderer if it moves or changes afterwards.
        /// </summary>
        private struct MaskDraw
        {
            /// <summary>
            /// drawn must not be null, because its sorting fields are read at once. Of never sets
            /// sway, which stays 0 unless a caller assigns it. light supplies both the layer
            /// mapping and the group lookup.
            /// </summary>
            public static MaskDraw Of(Renderer drawn, Material material, int pass, float id, int seq, WorldLighting light)
            {
                var draw = new MaskDraw
                {
                    drawn = drawn,
                    material = material,
                    pass = pass,
                    id = id,
                    seq = seq
                };
                draw.ownLayer = light.LayerValue(drawn.sortingLayerID);
                draw.ownOrder = drawn.sortingOrder;
                draw.ownBack = SortY(drawn);
                // When GroupOf returns a group, the primary keys come from the group, so all its
                // members sort as one block. The renderer's own keys only break ties inside that
                // block.
                var group = light.GroupOf(drawn);
                if (group != null)
                {
                    draw.layer = light.LayerValue(group.sortingLayerID);
                    draw.order = group.sortingOrder;
                    // A group uses its transform y, not the SortY rule used for the renderer
                    // itself.
                    draw.back = group.transform.position.y;
                    // The group's hash is a tie-breaker that keeps members of different groups
                    // from interleaving when layer, order and y are all equal. Ungrouped draws
                    // keep group at 0.
                    draw.group = ((object)group).GetHashCode();
                }
                else
                {
                    draw.layer = draw.ownLayer;
                    draw.order = draw.ownOrder;
                    draw.back = draw.ownBack;
                }
                return draw;
            }

            /// <summary>
            /// Sprites sorted by pivot use their transform y. Every other renderer, including
            /// sprites sorted by center, uses the y of its bounds center.
            /// </summary>
            private static float SortY(Renderer drawn)
            {
                var sprite = drawn as SpriteRenderer;
                if (sprite == null || sprite.spriteSortPoint != SpriteSortPoint.Pivot)
                {
                    return drawn.bounds.center.y;
                }
                return drawn.transform.position.y;
            }

            /// <summary>
            /// Compares layer, then order, then back, then group, then the renderer's own layer,
            /// own order and own back, and finally seq. The back comparisons are reversed, so
            /// higher y sorts first: a.back 5 against b.back 2 gives -1, and a comes before b. With
            /// a unique seq for each draw, the result is a strict total order even under the
            /// unstable List.Sort.
            /// </summary>
            public static readonly Comparison<MaskDraw> Order = (a, b) =>
            {
                var at = a.layer.CompareTo(b.layer);
                if (at == 0)
                {
                    at = a.order.CompareTo(b.order);
                }
                if (at == 0)
                {
                    at = b.back.CompareTo(a.back);
                }
                if (at == 0)
                {
                    at = a.group.CompareTo(b.group);
                }
                if (at == 0)
                {
                    at = a.ownLayer.CompareTo(b.ownLayer);
                }
                if (at == 0)
                {
                    at = a.ownOrder.CompareTo(b.ownOrder);
                }
                if (at == 0)
                {
                    at = b.ownBack.CompareTo(a.ownBack);
                }
                return at == 0 ? a.seq.CompareTo(b.seq) : at;
            };

            public Renderer drawn;
            public Material material;
            public int pass;
            /// <summary>
            /// id is a float, and Of stores it unchanged.
            /// </summary>
            public float id;
            public int sway;
            public int layer;
            public int order;
            public int group;
            public int ownLayer;
            public int ownOrder;
            /// <summary>
            /// Insertion sequence, used only as the last tie-breaker in Order.
            /// </summary>
            public int seq;
            /// <summary>
            /// back and ownBack are both y positions. In Order, larger values come first.
            /// </summary>
            public float back;
            public float ownBack;
        }
    }
}
