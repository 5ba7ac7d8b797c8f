/*
 * Chooses between a two-mode and a three-mode switch setup.
 */
namespace ZalteVo.Enums
{
    public enum SwitchMode
	{
		TwoMode,
		ThreeMode
	}
}
