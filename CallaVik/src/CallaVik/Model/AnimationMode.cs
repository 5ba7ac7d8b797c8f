/*
 * Four animation kinds: relative rotation, fade, translation and scale.
 */
namespace CallaVik.Model
{
	public enum AnimationMode
	{
		RelRotateTo,
		FadeTo,
		TranslateTo,
		ScaleTo
	}
}
