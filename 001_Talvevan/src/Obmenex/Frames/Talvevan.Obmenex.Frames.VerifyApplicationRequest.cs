// Talvevan.Obmenex.Frames.VerifyApplicationRequest

namespace Talvevan.Obmenex.Frames
{
	public class VerifyApplicationRequest : ObmenexAduFrame
	{
		/// <summary>
		/// Every instance hands this same static array to the base constructor.
		/// </summary>
		private static byte[] Adu = new byte[] { 1, 238, 18, 52, 86, 120 };

		public VerifyApplicationRequest() : base(VerifyApplicationRequest.Adu)
		{
			// Marks the frame as one the device answers.
			LduFrameType = ObmenexLduFrame.eLduFrameType.eLDU_FRAME_TYPE_DATA_EXPECTING_REPLY;
		}

		public override string ToString()
		{
			return "Obmenex Verify Application Request ADU Frame";
		}
	}
}
