// Stand-in for DOTween's animation component (DG.Tweening), as far as the minimap highlight calls
// it: DOPlay starts a looping fade of the target renderer's colour alpha to an end value and back,
// DOPause holds it where it is.
using System.Collections;
using UnityEngine;

namespace DG.Tweening
{
    public class DOTweenAnimation : MonoBehaviour
    {
        [SerializeField] private Renderer m_target;
        [SerializeField] private float m_fEndAlpha = 0.25f;
        [SerializeField] private float m_fDuration = 1f;

        private Coroutine m_coroutine;
        private float m_fElapsed;

        public void DOPlay()
        {
            m_coroutine ??= StartCoroutine(coroPlay());
        }

        public void DOPause()
        {
            if (m_coroutine != null)
            {
                StopCoroutine(m_coroutine);
                m_coroutine = null;
            }
        }

        private IEnumerator coroPlay()
        {
            float fStartAlpha = m_target.material.color.a;
            while (true)
            {
                // Yoyo: the alpha goes to the end value in one duration and back in the next.
                float fPhase = m_fElapsed / m_fDuration % 2f;
                float fT = fPhase <= 1f ? fPhase : 2f - fPhase;
                Color color = m_target.material.color;
                color.a = fStartAlpha + (m_fEndAlpha - fStartAlpha) * fT;
                m_target.material.color = color;
                yield return null;
                m_fElapsed += EngineLoop.kfFrameSeconds;
            }
        }
    }
}
