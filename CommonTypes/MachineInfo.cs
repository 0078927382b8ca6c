/*
 * Has no fields or members beyond a parameterless constructor.
 */
namespace Dalvonia.CommonTypes
{
	public class MachineInfo
	{
		public MachineInfo()
		{
		}
	}
}
