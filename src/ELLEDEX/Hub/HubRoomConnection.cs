/*
 * Draws a minimap connection line between two transforms, shaded from the start material's color
 * to the end material's color with the end faded to full transparency. The points form either a
 * straight two-point segment or a quadratic Bézier curve. The curve uses one adjustment transform
 * as the control point and is sampled by nested linear interpolation. A second curve routine
 * instead takes one control transform per vertex from an array.
 */
using System.Collections.Generic;
using UnityEngine;
using LB_Utility.Maths;
namespace ELLEDEX.Hub
{
    public class HubRoomConnection : MonoBehaviour
    {
        [SerializeField]
        private LineRenderer m_lineRenderer;

        [SerializeField]
        private Material m_lineRendererStartMaterial;

        [SerializeField]
        private Material m_lineRendererEndMaterial;

        [SerializeField]
        private Transform m_tLineRendererStart;

        [SerializeField]
        private Transform m_tLineRendererTarget;

        [SerializeField]
        private bool m_bUseBezierCurve;

        [SerializeField]
        private int m_iVertexCount;

        [SerializeField]
        private Transform m_tLineRendererBezierCurveAdjustment;

        [SerializeField]
        private Transform[] m_arLineRendererCurvePoints;

        private void Awake()
        {
            // Alpha is then forced to 0 at the end, so the line fades out toward the target.
            m_lineRenderer.startColor = m_lineRendererStartMaterial.color;
            m_lineRenderer.endColor = m_lineRendererEndMaterial.color;
            m_lineRenderer.endColor = new Color(m_lineRenderer.endColor.r, m_lineRenderer.endColor.g, m_lineRenderer.endColor.b, 0.0f);
        }

        private void SetLineRendererPoints()
        {
            // Exits when any required transform is missing; the adjustment transform is required
            // only in Bézier mode.
            if (m_tLineRendererStart == null ||
                m_tLineRendererTarget == null ||
                (m_bUseBezierCurve && m_tLineRendererBezierCurveAdjustment == null))
            {
                return;
            }

            if (m_bUseBezierCurve)
            {
                CalculateBezierCurve();
            }
            else
            {
                // The straight line writes indices 0 and 1 without setting positionCount, so the
                // renderer must already hold at least two positions.
                m_lineRenderer.SetPosition(0, m_tLineRendererStart.position);
                m_lineRenderer.SetPosition(1, m_tLineRendererTarget.position);
            }
        }

        private void CalculateBezierCurve()
        {
            // Get points on Start->Adjustment line, and Target->Adjustment line
            // Lerp between targetpoints to get final point
            // Repeat between 0 and 1 depending on the iVertexCount
            List<Vector3> points = new List<Vector3>();
            // The ratio is derived from an integer step, so the final endpoint at 1 is always
            // included. For example, with m_iVertexCount 4 the loop gives 0, .25, .5, .75, 1
            // (five points). A count of 0 gives a single point at 0.
            for (int i = 0; i <= m_iVertexCount; i++)
            {
                float ratio = m_iVertexCount > 0 ? (float)i / m_iVertexCount : 0.0f;
                Vector3 tangentLineVertex1 = Vector3.Lerp(m_tLineRendererStart.position, m_tLineRendererBezierCurveAdjustment.position, ratio);
                Vector3 tangentLineVertex2 = Vector3.Lerp(m_tLineRendererBezierCurveAdjustment.position, m_tLineRendererTarget.position, ratio);
                // Interpolating between the two tangent points is a quadratic Bézier with the
                // adjustment as control point; at ratio 0.5 the point is 0.25·start +
                // 0.5·adjustment + 0.25·target.
                Vector3 bezierPoint = Vector3.Lerp(tangentLineVertex1, tangentLineVertex2, ratio);
                points.Add(bezierPoint);
            }

            // The count is set first, so the renderer holds exactly m_iVertexCount + 1 points and
            // no stale ones remain.
            m_lineRenderer.positionCount = points.Count;
            m_lineRenderer.SetPositions(points.ToArray());
        }

        private void CalcBezierCurve()
        {
            // With an array of five control transforms, t runs 0, .25, .5, .75, 1, and each sample
            // uses its own control point. The renderer must already hold at least that many
            // positions.
            int iCurvePointCount = m_arLineRendererCurvePoints.Length - 1;
            Vector3 v3StartPos = m_tLineRendererStart.position;
            Vector3 v3TargetPos = m_tLineRendererTarget.position;

            for (int i = 0; i <= iCurvePointCount; i++)
            {
                Vector3 v3QuadraticBezierPoint = Math3d.v3QuadraticBezier((float)i / iCurvePointCount, v3StartPos, m_arLineRendererCurvePoints[i].position, v3TargetPos);
                m_lineRenderer.SetPosition(i, v3QuadraticBezierPoint);
            }
        }
    }
}
