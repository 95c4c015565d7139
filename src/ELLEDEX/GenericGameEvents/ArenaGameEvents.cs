using System;
using ELLEDEX.Entities;
using UnityEngine;

namespace ELLEDEX.GenericGameEvents
{
    /// <summary>On a duel interactable: a player registers for a duel there, or takes the registration back.</summary>
    public class RegisterArenaDuelistGameEvent : MonoBehaviour
    {
        public static event Action<Entity, bool> s_registeredArenaDuelistEvent;

        public void Raise(Entity _duelist, bool _bUnregister) => s_registeredArenaDuelistEvent?.Invoke(_duelist, _bUnregister);
    }

    /// <summary>On a boss interactable: its boss is chosen for the next arena fight, or dropped again.</summary>
    public class SetArenaBossGameEvent : MonoBehaviour
    {
        [SerializeField] private EntityDataSheet m_bossDataSheet;

        public static event Action<GameObject, EntityDataSheet, bool> s_SetArenaBossEvent;

        public void Raise(bool _bRemove) => s_SetArenaBossEvent?.Invoke(gameObject, m_bossDataSheet, _bRemove);
    }
}
