using System;
using System.Linq;
using ELLEDEX.World;
using LB_Utility.Singletons;
using UnityEngine;

namespace ELLEDEX.GameConstants
{
    public class GameConstants : MonoBehaviourSingleton<GameConstants>
    {
        [SerializeField] private MapMarkerConstants m_mapMarkerConstants;

        public MapMarkerConstants MapMarkerConstants => m_mapMarkerConstants;
    }

    /// <summary>The icon and render priority of each map marker type.</summary>
    public class MapMarkerConstants : ScriptableObject
    {
        [SerializeField] private MapMarkerData[] m_arMapMarkerData = new MapMarkerData[0];

        /// <summary>Raised by a marker object when it is set up, and when it changes.</summary>
        public static event Action<IMapMarker, bool> s_MapMarkerObjectInitialized;
        public static event Action<IMapMarker> s_MapMarkerObjectUpdated;

        /// <summary>Null for a marker type without data.</summary>
        public MapMarkerData GetMapMarkerData(MapMarkerType _eType)
        {
            return m_arMapMarkerData.FirstOrDefault(data => data.eMapMarkerType == _eType);
        }
    }

    [Serializable]
    public class MapMarkerData
    {
        [SerializeField] private MapMarkerType m_eMapMarkerType;
        [SerializeField] private Sprite m_mapIcon;
        /// <summary>Lower values are shown first.</summary>
        [SerializeField] private int m_iRenderPriority;

        public MapMarkerType eMapMarkerType => m_eMapMarkerType;
        public Sprite MapIcon => m_mapIcon;
        public int iRenderPriority => m_iRenderPriority;
    }
}
