#pragma warning disable 1591

namespace Gardezo.Report {
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "12.3.3.31")]
	public class Resource  {
		
		static Resource() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		public class Attribute  {
			
			static Attribute() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
	}
}
#pragma warning restore 1591
