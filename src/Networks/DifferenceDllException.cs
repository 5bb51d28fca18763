/*
 * Marks a read failure that FromByteArray attributes to an assembly that could not be loaded,
 * keeping the original error as its inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace EVVOLOR.Networks
{
	[Serializable]
	public class DifferenceDllException : SerializationException, ISerializable
	{
		private SerializationException BaseException { get; set; }

		public DifferenceDllException(SerializationException exception)
			: base(exception?.Message, exception)
		{
			BaseException = exception;
		}


		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
		}
	}
}
