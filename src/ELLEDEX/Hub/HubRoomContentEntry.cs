/*
 * A serializable map marker entry with no owner object, so HubRoom never finds a line-of-sight
 * component for it.
 */
using System;
using UnityEngine;
using ELLEDEX.World;
using ELLEDEX.PlayerProgression.Conditions;
namespace ELLEDEX.Hub
{
    [Serializable]
    public class HubRoomContentEntry : IMapMarker
    {
        public GameObject goOwner => null;

        [SerializeField]
        private MapMarkerType m_eMapMarkerType;
        public MapMarkerType eMapMarkerType => m_eMapMarkerType;

        public ProgressionMilestoneDataConditionList Conditions => m_milestoneConditionList;

        [SerializeField]
        private ProgressionMilestoneDataConditionList m_milestoneConditionList = new ProgressionMilestoneDataConditionList();
    }
}
