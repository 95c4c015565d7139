// Stand-in for the studio framework's scene management (MM.SceneManagement), written from the
// hub scripts' calls: additive scene loads by asset reference, a set of persistent scenes that
// survive UnloadAllThenLoadScene, and OnSceneOperationsFinished once no load is left running.
using System;
using System.Collections.Generic;
using LB_Utility.Singletons;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MM.SceneManagement
{
    /// <summary>Reference to a scene of the build, by name.</summary>
    [Serializable]
    public class AssetReferenceSceneAsset
    {
        [SerializeField] private string m_strSceneName;

        public AssetReferenceSceneAsset(string _strSceneName)
        {
            m_strSceneName = _strSceneName;
        }

        public string SceneName => m_strSceneName;
    }

    public class UnitySceneManager : MonoBehaviourSingleton<UnitySceneManager>
    {
        private static readonly HashSet<Scene> s_hashPersistentScenes = new HashSet<Scene>();
        private static int s_iRunningOperations;

        public static event Action OnSceneOperationsFinished;

        public static void AddPersistentScene(Scene _scene) => s_hashPersistentScenes.Add(_scene);
        public static void RemovePersistentScene(Scene _scene) => s_hashPersistentScenes.Remove(_scene);

        public static void LoadScene(AssetReferenceSceneAsset _sceneAsset, Action _onLoaded = null) => LoadScene(_sceneAsset, false, _onLoaded);

        /// <summary>Unloads every scene that is not persistent, then loads the given one.</summary>
        public void UnloadAllThenLoadScene(bool _bSetLoadedSceneActive, AssetReferenceSceneAsset _sceneAsset)
        {
            foreach (Scene scene in SceneManager.LoadedScenes)
            {
                if (!s_hashPersistentScenes.Contains(scene))
                {
                    SceneManager.UnloadScene(scene);
                }
            }
            LoadScene(_sceneAsset, _bSetLoadedSceneActive, null);
        }

        private static void LoadScene(AssetReferenceSceneAsset _sceneAsset, bool _bSetActive, Action _onLoaded)
        {
            s_iRunningOperations++;
            SceneManager.LoadSceneAsync(_sceneAsset.SceneName, scene =>
            {
                if (_bSetActive)
                {
                    SceneManager.SetActiveScene(scene);
                }
                _onLoaded?.Invoke();
                if (--s_iRunningOperations == 0)
                {
                    OnSceneOperationsFinished?.Invoke();
                }
            });
        }

        /// <summary>The scene bookkeeping ends with the manager.</summary>
        private void OnDestroy()
        {
            s_hashPersistentScenes.Clear();
            s_iRunningOperations = 0;
            OnSceneOperationsFinished = null;
        }
    }
}
