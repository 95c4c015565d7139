/*
 * Tracks which map markers of a hub room are discovered or undiscovered and announces each change
 * through OnRoomContentChanged. Awake registers every entry of the content container plus the lost
 * schoolmate entry: entries with no marker type are skipped, entries without conditions are added
 * at once, and entries with conditions subscribe so that meeting or losing them adds or removes
 * the marker. A marker whose owner has a line-of-sight component that is not yet in view goes to
 * the undiscovered set, and the room listens to that object until it first becomes visible.
 * OnDestroy unsubscribes all of these listeners and disposes the condition lists.
 */
using System.Collections.Generic;
using UnityEngine;
using LB_Utility.Singletons;
using LB_Utility.Unity.EventManager;
using ELLEDEX.World;
using ELLEDEX.LineOfSight;
using ELLEDEX.GameConstants;
using ELLEDEX.DataConditions;
using ELLEDEX.PlayerProgression.Conditions;
namespace ELLEDEX.Hub
{
    public class HubRoom : WorldRoom
    {
        [SerializeField]
        private HubRoomType m_eHubSlotType;

        [SerializeField]
        private HubRoomContentContainer m_hubRoomContentContainer;

        /// <summary>
        /// Condition lists that were initialized event-based; kept so they can be disabled and
        /// disposed on destroy. Stays null until the first entry with conditions is registered.
        /// </summary>
        private List<ProgressionMilestoneDataConditionList> m_liInitializedConditionLists;

        /// <summary>
        /// Line-of-sight objects this room is subscribed to; an object leaves the list once it
        /// becomes visible or the room is destroyed.
        /// </summary>
        private List<ILineOfSightObject> m_liRegisteredLoSObjects = new List<ILineOfSightObject>();

        void OnDestroy()
        {
            MapMarkerConstants.s_MapMarkerObjectInitialized -= OnMapMarkerObjectInitialized;
            MapMarkerConstants.s_MapMarkerObjectUpdated -= OnMapMarkerObjectUpdated;

            // Drops every subscriber, so no slot is notified by this room after destruction.
            OnRoomContentChanged = null;

            if (m_roomContent != null && m_liRegisteredLoSObjects != null)
            {
                for (int i = 0; i < m_liRegisteredLoSObjects.Count; i++)
                {
                    ILineOfSightObject losObject = m_liRegisteredLoSObjects[i];
                    losObject.OnLineOfSightVisibilityChanged -= OnLineOfSightOfObjectChanged;
                }

                // Nulled after unsubscribing, so a later call to add an undiscovered marker with a
                // line-of-sight object would throw.
                m_liRegisteredLoSObjects = null;
            }

            DisposeRoomContentConditions();
        }

        /// <summary>
        /// Turns off event-based state changes before disposing each list, so no condition callback
        /// can reach this room mid-disposal; a second call is a no-op because the field is nulled.
        /// </summary>
        private void DisposeRoomContentConditions()
        {
            if (m_liInitializedConditionLists == null)
            {
                return;
            }

            foreach (var list in m_liInitializedConditionLists)
            {
                list.DisableEventBasedConditionStateChange();
                list.Dispose();
            }

            m_liInitializedConditionLists = null;
        }

        /// <summary>
        /// Content is registered before the marker events are subscribed, and the handlers for
        /// those events are empty in this class.
        /// </summary>
        void Awake()
        {
            RegisterRoomContent();
            MapMarkerConstants.s_MapMarkerObjectInitialized += OnMapMarkerObjectInitialized;
            MapMarkerConstants.s_MapMarkerObjectUpdated += OnMapMarkerObjectUpdated;
        }

        /// <summary>
        /// Only the schoolyard, the four faction rooms and the secret hideout allow teleporting;
        /// the landing platform, atrium, promenade and any other value return false.
        /// </summary>
        public override bool bCanTeleportToRoom()
        {
            switch (m_eHubSlotType)
            {
                case HubRoomType.Schoolyard:
                    return true;
                case HubRoomType.LandingPlatform:
                    return false;
                case HubRoomType.Atrium:
                    return false;
                case HubRoomType.Promenade:
                    return false;
                case HubRoomType.Faction1:
                    return true;
                case HubRoomType.Faction2:
                    return true;
                case HubRoomType.Faction3:
                    return true;
                case HubRoomType.Faction4:
                    return true;
                case HubRoomType.SecretHideout:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// With no container assigned the room starts with no content; every entry that qualifies
        /// is added as discovered, because the force flag is passed as true.
        /// </summary>
        private void RegisterRoomContent()
        {
            if (m_hubRoomContentContainer != null)
            {
                // register all the room content.
                for (int i = 0; i < m_hubRoomContentContainer.arContentEntries.Length; i++)
                {
                    HubRoomContentEntry roomContent = m_hubRoomContentContainer.arContentEntries[i];
                    if (bInitializeHubRoomContentConditions(roomContent))
                    {
                        AddMapMarkerToRoomContent(roomContent, true);
                    }
                }

                // register lost schoolmate room content
                if (bInitializeHubRoomContentConditions(m_hubRoomContentContainer.LostSchoolmateContentEntry))
                {
                    AddMapMarkerToRoomContent(m_hubRoomContentContainer.LostSchoolmateContentEntry, true);
                }
            }
        }

        /// <summary>
        /// Returns whether the entry's marker should be shown now: false for MapMarkerType.None,
        /// true when there are no conditions, otherwise the result of the event-based
        /// initialization.
        /// </summary>
        private bool bInitializeHubRoomContentConditions(HubRoomContentEntry _roomContent)
        {
            if (_roomContent.eMapMarkerType == MapMarkerType.None)
            {
                return false;
            }

            if (_roomContent.Conditions == null)
            {
                return true;
            }

            if (m_liInitializedConditionLists == null)
            {
                m_liInitializedConditionLists = new List<ProgressionMilestoneDataConditionList>();
            }

            // The list is recorded before initialization, so it is disposed on destroy even when
            // the conditions are not yet met.
            m_liInitializedConditionLists.Add(_roomContent.Conditions);

            // The lambda captures this entry, so every later change of its conditions adds or
            // removes this same marker.
            return _roomContent.Conditions.bInitializeConditionsEventBased((list, bMet) => ConditionBasedContentTrigger(_roomContent, list, bMet));

            // A met state adds the marker as discovered, and an unmet state removes it from the
            // discovered set only, which is where the forced add placed it.
            void ConditionBasedContentTrigger(HubRoomContentEntry _roomContent, GenericDataConditionList<IProgressionMilestoneDataCondition, PlayerProgressionConditionMockClass> _conditionList, bool _bConditionsMet)
            {
                if (_bConditionsMet)
                {
                    AddMapMarkerToRoomContent(_roomContent, true);
                }
                else
                {
                    RemoveMapMarkerFromRoomContent(_roomContent);
                }
            }
        }

        public override void RoomTeleportation()
        {
            // Delegates to the hub manager with this room's type; the two remaining arguments are
            // passed as null.
            HubManager.DirectRoomTeleportation(m_eHubSlotType, null, null);
        }

        public override void SetVisited(bool _bVisited)
        {
            // Only stores the flag; the base implementation is not called.
            bVisited = _bVisited;
        }

        public override void SetCurrentRoom(bool _bCurrentRoom)
        {
            base.SetCurrentRoom(_bCurrentRoom);

            // Only becoming the current room is broadcast; HubRoomSlot listens for this event to
            // refresh the highlight and minimap. Nothing is sent if no event manager instance
            // exists.
            if (_bCurrentRoom)
            {
                UnityEventManager<WorldEvent> eventManager = MonoBehaviourSingleton<UnityEventManager<WorldEvent>>.Instance;
                eventManager?.TriggerEvent(new WorldRoomChangedEvent(this));
            }
        }

        protected override void AddMapMarkerToRoomContent(IMapMarker _mapMarker, bool _bForceDiscovered = false)
        {
            // A marker without an owner, such as a HubRoomContentEntry, yields no line-of-sight
            // object, so it is discovered only when forced.
            bool bIsInLineOfSight = false;
            ILineOfSightObject losObject = _mapMarker.goOwner?.GetComponent<ILineOfSightObject>();
            if (losObject != null)
            {
                bIsInLineOfSight = MonoBehaviourSingleton<LineOfSightManager>.Instance.bIsObjectInPlayerLineOfSight(losObject);
            }

            if (_bForceDiscovered || bIsInLineOfSight)
            {
                // Forced or already visible markers go straight to the discovered set.
                m_roomContent.AddContent(ref m_roomContent.m_dictDiscoveredContent, _mapMarker);

                OnRoomContentChanged?.Invoke(this, m_roomContent);
            }
            else
            {
                m_roomContent.AddContent(ref m_roomContent.m_dictUndiscoveredContent, _mapMarker);
                if (losObject != null)
                {
                    // Recorded so OnDestroy can unsubscribe if the object is never seen.
                    m_liRegisteredLoSObjects.Add(losObject);
                    Debug.Log($"Room Content of room {name} registered OnLineOfSightVisibilityChanged of object {losObject.IGetParentGameObject().name}", losObject.IGetParentGameObject());
                    losObject.OnLineOfSightVisibilityChanged += OnLineOfSightOfObjectChanged;
                }

                OnRoomContentChanged?.Invoke(this, m_roomContent);
            }
        }

        protected override void RemoveMapMarkerFromRoomContent(IMapMarker _mapMarker)
        {
            // Removes from the discovered set only; a marker still in the undiscovered set stays
            // there.
            m_roomContent.RemoveContent(ref m_roomContent.m_dictDiscoveredContent, _mapMarker);

            OnRoomContentChanged?.Invoke(this, m_roomContent);
        }

        /// <summary>
        /// Left empty, so marker initialization events from MapMarkerConstants do not change hub
        /// room content.
        /// </summary>
        protected override void OnMapMarkerObjectInitialized(IMapMarker _mapMarker, bool _bForceDiscover = false)
        {
        }

        /// <summary>
        /// Left empty, so marker update events do not change hub room content.
        /// </summary>
        protected override void OnMapMarkerObjectUpdated(IMapMarker _mapMarker)
        {
        }

        private void OnLineOfSightOfObjectChanged(ILineOfSightObject _losObject, bool _bInLineOfSight)
        {
            // Losing sight is ignored; once discovered, a marker stays discovered.
            if (!_bInLineOfSight)
            {
                return;
            }

            // The marker is looked up as a component on the parent object of the line-of-sight
            // object.
            IMapMarker mapMarkerObject = _losObject.IGetParentGameObject().GetComponent<IMapMarker>();

            // The marker is added to discovered before it is removed from undiscovered, then the
            // listener is dropped so the move happens only once per object.
            m_roomContent.AddContent(ref m_roomContent.m_dictDiscoveredContent, mapMarkerObject);
            m_roomContent.RemoveContent(ref m_roomContent.m_dictUndiscoveredContent, mapMarkerObject);
            Debug.Log($"Room Content of room {name} unregistered OnLineOfSightVisibilityChanged of object {_losObject.IGetParentGameObject().name}", _losObject.IGetParentGameObject());
            _losObject.OnLineOfSightVisibilityChanged -= OnLineOfSightOfObjectChanged;
            m_liRegisteredLoSObjects.Remove(_losObject);

            OnRoomContentChanged?.Invoke(this, m_roomContent);
        }
    }
}
