/*
 * Declares a memberless attribute; with no access modifier it is internal, so only this assembly
 * can apply it.
 */
using System;

namespace Essential.Interfaces
{
	class LinkerSafeAttribute : Attribute
	{
		public LinkerSafeAttribute()
		{
		}
	}
}
