using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;

namespace ELLEDEX.World
{
    public enum MapMarkerType
    {
        None,
        Obstacled,
        Schoolmate,
        Arena,
        Merchant,
        Quest,
        Teleporter,
        Chest
    }

    /// <summary>Something shown on the map: its scene object, if any, and its marker type.</summary>
    public interface IMapMarker
    {
        GameObject goOwner { get; }
        MapMarkerType eMapMarkerType { get; }
    }

    public interface IWorldRoomProvider
    {
        WorldRoom Room { get; }
    }

    public class WorldEvent
    {
    }

    public class WorldRoomChangedEvent : WorldEvent
    {
        public readonly WorldRoom m_room;

        public WorldRoomChangedEvent(WorldRoom _room)
        {
            m_room = _room;
        }
    }

    /// <summary>
    /// The map markers of a room by type, split into discovered and undiscovered ones.
    /// </summary>
    public class RoomContent
    {
        public Dictionary<MapMarkerType, List<IMapMarker>> m_dictDiscoveredContent = new Dictionary<MapMarkerType, List<IMapMarker>>();
        public Dictionary<MapMarkerType, List<IMapMarker>> m_dictUndiscoveredContent = new Dictionary<MapMarkerType, List<IMapMarker>>();

        /// <summary>
        /// The icons the room's map tile shows: one per discovered marker type and one for all
        /// undiscovered markers together.
        /// </summary>
        public int iContentCount => m_dictDiscoveredContent.Count + (m_dictUndiscoveredContent.Count > 0 ? 1 : 0);

        public void AddContent(ref Dictionary<MapMarkerType, List<IMapMarker>> _dictContent, IMapMarker _mapMarker)
        {
            _dictContent ??= new Dictionary<MapMarkerType, List<IMapMarker>>();
            if (!_dictContent.TryGetValue(_mapMarker.eMapMarkerType, out List<IMapMarker> liMarkers))
            {
                _dictContent[_mapMarker.eMapMarkerType] = liMarkers = new List<IMapMarker>();
            }
            if (!liMarkers.Contains(_mapMarker))
            {
                liMarkers.Add(_mapMarker);
            }
        }

        public void RemoveContent(ref Dictionary<MapMarkerType, List<IMapMarker>> _dictContent, IMapMarker _mapMarker)
        {
            if (_dictContent != null && _dictContent.TryGetValue(_mapMarker.eMapMarkerType, out List<IMapMarker> liMarkers)
                && liMarkers.Remove(_mapMarker) && liMarkers.Count == 0)
            {
                _dictContent.Remove(_mapMarker.eMapMarkerType);
            }
        }
    }

    /// <summary>
    /// A room of the world map: its markers, whether it was visited, whether the players are in it,
    /// and whether the map can send them there.
    /// </summary>
    public abstract class WorldRoom : MonoBehaviour
    {
        /// <summary>Raised whenever the room's markers change.</summary>
        public Action<WorldRoom, RoomContent> OnRoomContentChanged;

        protected RoomContent m_roomContent = new RoomContent();

        public RoomContent RoomContent => m_roomContent;
        public bool bVisited { get; protected set; }
        public bool bIsCurrentRoom { get; private set; }

        public abstract bool bCanTeleportToRoom();
        public abstract void RoomTeleportation();
        public abstract void SetVisited(bool _bVisited);

        public virtual void SetCurrentRoom(bool _bCurrentRoom)
        {
            bIsCurrentRoom = _bCurrentRoom;
        }

        protected abstract void AddMapMarkerToRoomContent(IMapMarker _mapMarker, bool _bForceDiscovered = false);
        protected abstract void RemoveMapMarkerFromRoomContent(IMapMarker _mapMarker);
        protected abstract void OnMapMarkerObjectInitialized(IMapMarker _mapMarker, bool _bForceDiscover = false);
        protected abstract void OnMapMarkerObjectUpdated(IMapMarker _mapMarker);
    }

    /// <summary>
    /// A room's tile on the floor map: the visited and highlight objects, and icon layouts whose
    /// sprite renderers show the room's markers.
    /// </summary>
    public abstract class WorldRoomSlot : MonoBehaviour
    {
        [SerializeField] protected MeshRenderer m_visitedMeshRenderer;
        [SerializeField] protected MeshRenderer m_highlightMeshRenderer;
        [SerializeField] protected GameObject m_goRoomMinimapVisited;
        [SerializeField] protected GameObject m_goRoomMinimapHighlight;
        [SerializeField] protected DOTweenAnimation m_tweenHighlightAnimation;
        /// <summary>Icon layouts for one, two, and three or more icons.</summary>
        [SerializeField] protected List<GameObject> m_liGridLayouts = new List<GameObject>();

        protected Color m_visitedRegularColor;
        protected Color m_visitedReducedColor;
        protected int m_iTriggerLayer;
        protected bool m_bFloorMapToggled;
        protected List<(GameObject, List<SpriteRenderer>)> m_liGridToSpriteRenderer;

        public static event Action<bool> s_OnFloorMapToggledEvent;

        /// <summary>Called by the floor map when it opens or closes.</summary>
        public static void ToggleFloorMap(bool _bOpen) => s_OnFloorMapToggledEvent?.Invoke(_bOpen);

        public abstract void SetVisited(bool _bVisited);
        protected abstract void UpdateHighlightAnimationState();
        protected abstract void SetRoomVisiblityState(bool _bEnable);
        protected abstract void UpdateMinimap();
        protected abstract void UpdateMiniMapRoomContent();

        protected void GetSpriteRenderer()
        {
            m_liGridToSpriteRenderer = m_liGridLayouts.Select(goLayout => (goLayout, goLayout.GetComponentsInChildren<SpriteRenderer>().ToList())).ToList();
        }

        protected void SetMinimapHighlight(bool _bEnable)
        {
            m_goRoomMinimapHighlight.SetActive(_bEnable);
            if (!_bEnable && m_tweenHighlightAnimation != null)
            {
                m_tweenHighlightAnimation.DOPause();
            }
        }
    }
}
