using UnityEngine;

namespace JaldaRel.Gui;

/// <summary>
/// 배지를 잠깐 키웠다가 원래 크기로 되돌리는 팝 연출. 끝나면 컴포넌트 스스로 제거된다.
/// </summary>
internal class JobFxBadgePop : MonoBehaviour
{
	private const float Seconds = 0.35f;

	private const float Peak = 1.5f;

	private Vector3 _base;

	private float _t;

	private void Awake()
	{
		_base = base.transform.localScale;
	}

	private void Update()
	{
		// Unscaled time, so the pop still plays when the time scale is zero.
		_t += Time.unscaledDeltaTime;
		float progress = Mathf.Clamp01(_t / Seconds);
		// Half a sine wave: scale is 1.0 at start and end and 1.5 at the midpoint (0.175 s).
		base.transform.localScale = _base * (1f + 0.5f * Mathf.Sin(progress * Mathf.PI));
		if (progress >= 1f)
		{
			// Snap back to the exact base scale before removing the component.
			base.transform.localScale = _base;
			Object.Destroy(this);
		}
	}
}
