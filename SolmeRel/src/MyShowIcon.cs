/*
 * Maps each tray-icon state to an icon from the project resources for MainApp's tray and window.
 * SI_WAIT has no case of its own and falls to the default, the work icon.
 */
using System.Drawing;

namespace SolmeRel
{
	public class MyShowIcon
	{
		public enum ShowIconEnum
		{
			SI_WORK,
			SI_STOP,
			SI_WAIT,
			SI_PROCESS
		}

		private MainApp m_app;
		public MyShowIcon(MainApp app)
		{
			m_app = app;
		}
		public void LoadIcons()
		{

		}
		public Icon GetIcon(ShowIconEnum type)
		{
			switch(type)
			{
				case ShowIconEnum.SI_WORK:
					return SolmeRel.Properties.Resources.work;
				case ShowIconEnum.SI_STOP:
					return SolmeRel.Properties.Resources.stopwork;
				case ShowIconEnum.SI_PROCESS:
					return SolmeRel.Properties.Resources.process;
				default:
					return SolmeRel.Properties.Resources.work;
			}
		}
	}
}
