#pragma warning disable 1591
namespace Inspector
{
	
	
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource
	{
		
		public partial class Attribute
		{
			
			private Attribute()
			{
			}
		}
		
		public partial class Drawable
		{
			
			// aapt resource value: 0x7F020000
			public const int application_double = 2130837504;
			
			// aapt resource value: 0x7F020001
			public const int application_logout = 2130837505;
			
			// aapt resource value: 0x7F020002
			public const int cog = 2130837506;
			
			// aapt resource value: 0x7F020003
			public const int fail_48 = 2130837507;
			
			// aapt resource value: 0x7F020004
			public const int ic_bt = 2130837508;
			
			// aapt resource value: 0x7F020005
			public const int ic_bt_disabled = 2130837509;
			
			// aapt resource value: 0x7F020006
			public const int ic_lan = 2130837510;
			
			// aapt resource value: 0x7F020007
			public const int ic_notification_lgk = 2130837511;
			
			// aapt resource value: 0x7F020008
			public const int ic_usb = 2130837512;
			
			// aapt resource value: 0x7F020009
			public const int ic_usb_disabled = 2130837513;
			
			// aapt resource value: 0x7F02000A
			public const int ok_48 = 2130837514;
			
			private Drawable()
			{
			}
		}
		
		public partial class Id
		{
			
			// aapt resource value: 0x7F080000
			public const int BluetoothProgressBar = 2131230720;
			
			// aapt resource value: 0x7F080001
			public const int btnExportData = 2131230721;
			
			// aapt resource value: 0x7F080002
			public const int btnRequestLgkData = 2131230722;
			
			// aapt resource value: 0x7F080003
			public const int btnRequestSavedLgkData = 2131230723;
			
			// aapt resource value: 0x7F080004
			public const int btnRowMore = 2131230724;
			
			// aapt resource value: 0x7F080005
			public const int Button_ok = 2131230725;
			
			// aapt resource value: 0x7F080006
			public const int buttonCreate = 2131230726;
			
			// aapt resource value: 0x7F080007
			public const int buttonFast = 2131230727;
			
			// aapt resource value: 0x7F080008
			public const int buttonFind = 2131230728;
			
			// aapt resource value: 0x7F080009
			public const int chanArchPager = 2131230729;
			
			// aapt resource value: 0x7F08000A
			public const int chanArchTabs = 2131230730;
			
			// aapt resource value: 0x7F08000B
			public const int CheckBoxSaveNetwork = 2131230731;
			
			// aapt resource value: 0x7F08000C
			public const int CheckBoxTimeOut = 2131230732;
			
			// aapt resource value: 0x7F08000D
			public const int chtabs = 2131230733;
			
			// aapt resource value: 0x7F08000E
			public const int CloseCancelBtn = 2131230734;
			
			// aapt resource value: 0x7F08000F
			public const int commentBox = 2131230735;
			
			// aapt resource value: 0x7F080010
			public const int Description_of_conection = 2131230736;
			
			// aapt resource value: 0x7F080011
			public const int EditTagText = 2131230737;
			
			// aapt resource value: 0x7F080012
			public const int EditTextIP = 2131230738;
			
			// aapt resource value: 0x7F080013
			public const int EditTextName = 2131230739;
			
			// aapt resource value: 0x7F080014
			public const int EditTextPort = 2131230740;
			
			// aapt resource value: 0x7F080015
			public const int FloatingActionButton = 2131230741;
			
			// aapt resource value: 0x7F080016
			public const int fragmentFrame = 2131230742;
			
			// aapt resource value: 0x7F080017
			public const int headerText = 2131230743;
			
			// aapt resource value: 0x7F080018
			public const int imageHeaderd410 = 2131230744;
			
			// aapt resource value: 0x7F080019
			public const int ivExpand = 2131230745;
			
			// aapt resource value: 0x7F08001A
			public const int listConnections = 2131230746;
			
			// aapt resource value: 0x7F08001B
			public const int listOfBluetooth = 2131230747;
			
			// aapt resource value: 0x7F08001C
			public const int Name_of_conection = 2131230748;
			
			// aapt resource value: 0x7F08001D
			public const int nameBox = 2131230749;
			
			// aapt resource value: 0x7F08001E
			public const int OkCloseBtn = 2131230750;
			
			// aapt resource value: 0x7F08001F
			public const int OperBox = 2131230751;
			
			// aapt resource value: 0x7F080020
			public const int pager = 2131230752;
			
			// aapt resource value: 0x7F080021
			public const int rxLight = 2131230753;
			
			// aapt resource value: 0x7F080022
			public const int SpinnerType = 2131230754;
			
			// aapt resource value: 0x7F080023
			public const int tagsView = 2131230755;
			
			// aapt resource value: 0x7F080024
			public const int tvDesc = 2131230756;
			
			// aapt resource value: 0x7F080025
			public const int tvEU = 2131230757;
			
			// aapt resource value: 0x7F080026
			public const int tvEvent = 2131230758;
			
			// aapt resource value: 0x7F080027
			public const int tvName = 2131230759;
			
			// aapt resource value: 0x7F080028
			public const int tvRecData = 2131230760;
			
			// aapt resource value: 0x7F080029
			public const int tvTime = 2131230761;
			
			// aapt resource value: 0x7F08002A
			public const int tvValue = 2131230762;
			
			// aapt resource value: 0x7F08002B
			public const int txLight = 2131230763;
			
			// aapt resource value: 0x7F08002C
			public const int v1report = 2131230764;
			
			// aapt resource value: 0x7F08002D
			public const int v2report = 2131230765;
			
			// aapt resource value: 0x7F08002E
			public const int view1 = 2131230766;
			
			// aapt resource value: 0x7F08002F
			public const int view2 = 2131230767;
			
			private Id()
			{
			}
		}
		
		public partial class Layout
		{
			
			// aapt resource value: 0x7F030000
			public const int activity_connection_edit = 2130903040;
			
			// aapt resource value: 0x7F030001
			public const int activity_main = 2130903041;
			
			// aapt resource value: 0x7F030002
			public const int activity_selector_bluetooth = 2130903042;
			
			// aapt resource value: 0x7F030003
			public const int activity_verify_dlk_410 = 2130903043;
			
			// aapt resource value: 0x7F030004
			public const int arch_evt = 2130903044;
			
			// aapt resource value: 0x7F030005
			public const int btview = 2130903045;
			
			// aapt resource value: 0x7F030006
			public const int channeledarchivesfragment = 2130903046;
			
			// aapt resource value: 0x7F030007
			public const int connectionSelector = 2130903047;
			
			// aapt resource value: 0x7F030008
			public const int fragment_channeledtags = 2130903048;
			
			// aapt resource value: 0x7F030009
			public const int ItvGridRow = 2130903049;
			
			// aapt resource value: 0x7F03000A
			public const int page_tags = 2130903050;
			
			// aapt resource value: 0x7F03000B
			public const int row_archive = 2130903051;
			
			// aapt resource value: 0x7F03000C
			public const int row_tag = 2130903052;
			
			// aapt resource value: 0x7F03000D
			public const int support_simple_spinner_dropdown_item = 2130903053;
			
			// aapt resource value: 0x7F03000E
			public const int writetag_dialog = 2130903054;
			
			private Layout()
			{
			}
		}
		
		public partial class String
		{
			
			// aapt resource value: 0x7F050000
			public const int app_name = 2131034112;
			
			// aapt resource value: 0x7F050001
			public const int channel_description_lgk_downoload = 2131034113;
			
			// aapt resource value: 0x7F050002
			public const int channel_description_lgk_results = 2131034114;
			
			// aapt resource value: 0x7F050003
			public const int channel_name_lgk_download = 2131034115;
			
			// aapt resource value: 0x7F050004
			public const int channel_name_lgk_results = 2131034116;
			
			private String()
			{
			}
		}
		
		public partial class Xml
		{
			
			// aapt resource value: 0x7F060000
			public const int device_filter = 2131099648;
			
			private Xml()
			{
			}
		}
	}
}
#pragma warning restore 1591
