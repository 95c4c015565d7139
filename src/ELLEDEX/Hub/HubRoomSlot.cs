/*
 * Draws a HubRoom on the floor map. It shows the visited mesh, the connection lines and a
 * highlight when the room is current, plus up to four content icons in a grid layout chosen by
 * content count. It redraws when the room's content changes, when a WorldRoomChangedEvent arrives
 * and when the floor map is toggled. It subscribes to all three in Awake and unsubscribes in
 * OnDestroy.
 */
using System.Linq;
using UnityEngine;
using DG.Tweening;
using LB_Utility.Singletons;
using LB_Utility.DesignPatterns.ObjectPool;
using LB_Utility.Unity.Extensions;
using LB_Utility.Unity.EventManager;
using ELLEDEX.World;
namespace ELLEDEX.Hub
{
    public class HubRoomSlot : WorldRoomSlot, IWorldRoomProvider
    {
        [SerializeField]
        private HubRoom m_hubRoom;

        [SerializeField]
        private HubRoomConnection[] m_arHubRoomConnections;

        private GameConstants.MapMarkerConstants m_mapMarkerConstants;

        private Sprite m_undiscoveredSprite;

        private RoomContent Roomcontent => m_hubRoom.RoomContent;

        public HubRoom HubRoom => m_hubRoom;
        public WorldRoom Room => HubRoom;

        void Awake()
        {
            m_visitedRegularColor = m_visitedMeshRenderer.material.color;
            m_hubRoom.OnRoomContentChanged += OnHubRoomContentChanged;

            m_visitedReducedColor = m_visitedRegularColor;
            // The reduced color is the visited color at 0.75 alpha.
            m_visitedReducedColor.a = 0.75f;

            m_mapMarkerConstants = MonoBehaviourSingleton<GameConstants.GameConstants>.Instance.MapMarkerConstants;
            // The Obstacled marker icon stands for all undiscovered content in a room.
            m_undiscoveredSprite = GameConstants.GameConstants.Instance.MapMarkerConstants.GetMapMarkerData(MapMarkerType.Obstacled).MapIcon;

            GetSpriteRenderer();

            // The collider and the visuals start off and are enabled only once the room is
            // visited.
            gameObject.CustomEnableCollider(false, ref m_iTriggerLayer);

            SetRoomVisiblityState(false);

            s_OnFloorMapToggledEvent += OnMapStateChangedEvent;

            UnityEventManager<WorldEvent> eventManager = UnityEventManager<WorldEvent>.Instance;
            eventManager?.AddListener<WorldRoomChangedEvent>(OnWorldRoomChanged);
        }

        public override void SetVisited(bool _bVisited)
        {
            HubRoom.SetVisited(_bVisited);

            gameObject.CustomEnableCollider(_bVisited, ref m_iTriggerLayer);

            // Only visiting redraws; clearing the flag disables the collider but leaves the drawn
            // minimap as it is.
            if (_bVisited)
            {
                UpdateMinimap();
            }
        }

        void OnDestroy()
        {
            m_liGridToSpriteRenderer = null;

            UnityEventManager<WorldEvent> eventManager = UnityEventManager<WorldEvent>.Instance;
            eventManager?.RemoveListener<WorldRoomChangedEvent>(OnWorldRoomChanged);
            // Switches the highlight off so it does not outlive this slot.
            SetMinimapHighlight(false);

            if (m_hubRoom != null)
            {
                m_hubRoom.OnRoomContentChanged -= OnHubRoomContentChanged;
            }

            s_OnFloorMapToggledEvent -= OnMapStateChangedEvent;
        }

        private void OnMapStateChangedEvent(bool _bState)
        {
            m_bFloorMapToggled = _bState;

            UpdateMinimap();
            UpdateHighlightAnimationState();
        }

        private void OnHubRoomContentChanged(WorldRoom _room, RoomContent _roomContent)
        {
            UpdateHighlightAnimationState();
            UpdateMinimap();
        }

        private void OnWorldRoomChanged(WorldRoomChangedEvent _event)
        {
            UpdateHighlightAnimationState();
            UpdateMinimap();
        }

        protected override void UpdateHighlightAnimationState()
        {

            // Highlighting applies only to the current room while the floor map is open.
            if (HubRoom == null || !HubRoom.bIsCurrentRoom || !m_bFloorMapToggled)
            {
                return;
            }

            if (m_goRoomMinimapHighlight.activeInHierarchy == false)
            {
                m_goRoomMinimapHighlight.SetActive(true);
            }

            if (m_bFloorMapToggled)
            {
                m_tweenHighlightAnimation.DOPlay();
            }
            else
            {
                m_highlightMeshRenderer.material.color = new Color(m_highlightMeshRenderer.material.color.r, m_highlightMeshRenderer.material.color.g, m_highlightMeshRenderer.material.color.b, 1.0f);
                m_tweenHighlightAnimation.DOPause();
            }
        }

        /// <summary>
        /// Showing enables only the visited mesh and the connections; whether the highlight shows
        /// is decided later by SetMinimapHighlight in UpdateMinimap.
        /// </summary>
        protected override void SetRoomVisiblityState(bool _bEnable)
        {
            if (_bEnable)
            {
                m_goRoomMinimapVisited.SetActive(true);
                SetLineRendererState(true);
            }
            else
            {
                m_goRoomMinimapVisited.SetActive(false);
                m_goRoomMinimapHighlight.SetActive(false);
                SetLineRendererState(false);
            }
        }

        private void SetLineRendererState(bool _bValue)
        {
            for (int i = 0; i < m_arHubRoomConnections.Length; i++)
            {
                m_arHubRoomConnections[i].gameObject.SetActive(_bValue);
            }
        }

        protected override void UpdateMinimap()
        {
            // turn off all orientation layouts
            for (int i = 0; i < m_liGridLayouts.Count; i++)
            {
                m_liGridLayouts[i].SetActive(false);
            }

            if (HubRoom.bVisited)
            {
                SetRoomVisiblityState(true);

                if (Roomcontent.iContentCount > 0)
                {
                    UpdateMiniMapRoomContent();
                }
            }

            if (HubRoom != null)
            {
                if (HubRoom.bIsCurrentRoom)
                {
                    // The current room is highlighted only while the floor map is open; every
                    // other room has its highlight turned off.
                    SetMinimapHighlight(m_bFloorMapToggled);
                }
                else
                {
                    SetMinimapHighlight(false);
                }
            }
        }

        protected override void UpdateMiniMapRoomContent()
        {
            // A count of 1 picks layout 0, a count of 2 picks layout 1, and three or more pick
            // layout 2.
            int iLayoutIndex = Roomcontent.iContentCount == 1 ? 0 : Roomcontent.iContentCount == 2 ? 1 : 2;

            for (int i = 0; i < m_liGridToSpriteRenderer[iLayoutIndex].Item2.Count; i++)
            {
                // Clearing every sprite first stops icons of the previous layout state from
                // lingering.
                m_liGridToSpriteRenderer[iLayoutIndex].Item2[i].sprite = null;
            }
            m_liGridToSpriteRenderer[iLayoutIndex].Item1.SetActive(true);

            int iSpriteIndex = 0;

            // Any amount of undiscovered content takes a single slot, always the first one.
            if (Roomcontent.m_dictUndiscoveredContent.Count > 0)
            {
                m_liGridToSpriteRenderer[iLayoutIndex].Item2[iSpriteIndex].sprite = m_undiscoveredSprite;
                iSpriteIndex++;
            }

            // Discovered entries are keyed by marker type, so one icon appears per type, in
            // ascending render priority. For example, with undiscovered content and five
            // discovered types, the obstacle icon fills slot 0 and the three lowest priorities
            // fill slots 1 to 3.
            foreach (var discoveredContentEntry in Roomcontent.m_dictDiscoveredContent.OrderBy(entry => iGetPriority(entry.Key)))
            {
                if (iSpriteIndex == 4)
                {
                    return;
                }

                m_liGridToSpriteRenderer[iLayoutIndex].Item2[iSpriteIndex].sprite = GetMapMarkerIcon(discoveredContentEntry.Key);
                iSpriteIndex++;
            }
        }

        private Sprite GetMapMarkerIcon(MapMarkerType _eType)
        {
            return m_mapMarkerConstants.GetMapMarkerData(_eType).MapIcon;
        }

        /// <summary>
        /// A type with no marker data logs an error and sorts as priority 0.
        /// </summary>
        private int iGetPriority(MapMarkerType _eType)
        {
            GameConstants.MapMarkerData data = m_mapMarkerConstants.GetMapMarkerData(_eType);

            if (data == null)
            {
                Debug.LogError($"UH OH {_eType} {name}", this);
                return 0;
            }
            return data.iRenderPriority;
        }
    }
}
