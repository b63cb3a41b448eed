/*
 * Carries no message or data; callers can tell it apart only by its type.
 */
using System;

namespace DorleNix
{
	public class SensorNotFoundException : Exception
	{
		public SensorNotFoundException() : base()
		{

		}
	}
}
