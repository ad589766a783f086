/*
 * Sets the static members D, E and N to 0, 1 and 2.
 */
namespace Devices.Io {

	internal sealed class ModeConstants : ModeBase {

		/// <summary>
		/// Runs once, before ModeConstants is first created or its static members are used.
		/// </summary>
		static ModeConstants() {
			D = 0;
			E = 1;
			N = 2;
		}

	}
}
