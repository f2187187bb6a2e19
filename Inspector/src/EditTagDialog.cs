/*
 * Dialog that shows one tag's name, description and current value, and lets the user enter a new
 * value for writable tags and write it to the meter. OnCreate fills the views and uses the tag
 * definition's type and kind to decide whether editing, the checkbox and the OK button appear. OK,
 * or Done on the keyboard, writes through InspectorApp. An empty error string closes the dialog;
 * otherwise an alert shows the error and the dialog stays open.
 */
using System;
using Logika.Meters;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views.InputMethods;
using System.Threading.Tasks;
using System.Threading;

namespace Inspector
{
	public class EditTagDialog : Dialog, View.IOnClickListener, IDialogInterfaceOnClickListener, TextView.IOnEditorActionListener
	{
		public Dialog d;
		public Button okBtn;
		public Button cancelBtn;
		private EditText edit;
		private CheckBox operBox;

		private DataTag vtag;
		MainActivity mainActivity;

		public EditTagDialog(Activity a, DataTag vtag)
			: base(a)
		{
			this.mainActivity = (MainActivity)a;
			this.vtag = vtag;
		}

		public void OnClick(View v)
		{
			if ( v == cancelBtn ) {
				Dismiss();
			}
			if ( v == okBtn ) {
				string writeErr;
				try {
					writeErr = InspectorApp.Instance.WriteTag(vtag, edit.Text, operBox.Checked);
					// An empty result means success; only for Logika4L meters is the entered text
					// also copied into the local tag value.
					if ( String.IsNullOrEmpty(writeErr) && InspectorApp.Instance.Meter is Logika4L ) {
						vtag.Value = edit.Text;
					}
				} catch ( Exception ex ) {
					// Exceptions are reported through the same alert as write errors.
					writeErr = "Exception: " + ex.Message;
				}
				if ( !String.IsNullOrEmpty(writeErr) ) {
					AlertDialog.Builder builder = new AlertDialog.Builder(mainActivity);
					builder.SetTitle("Ошибка").SetMessage(writeErr).SetCancelable(true).SetNegativeButton("OK", this);
					builder.Create().Show();
				} else {
					Dismiss();
				}
			}
		}

		/// <summary>
		/// Handles the alert's OK button: it closes only the alert and leaves the edit dialog open
		/// for another try.
		/// </summary>
		public void OnClick(IDialogInterface dialog, int which)
		{
			dialog.Cancel();
		}

		#region IOnEditorActionListener Members
		public bool OnEditorAction(TextView v, [GeneratedEnum] ImeAction actionId, KeyEvent e)
		{
			if ( actionId == ImeAction.Done ) {
				OnClick(okBtn);
			}
			// Returning false lets the editor's own Done handling run as well.
			return false;
		}

		#endregion

		protected override void OnCreate(Bundle savedInstanceState) {
			base.OnCreate(savedInstanceState);
			this.RequestWindowFeature((int)WindowFeatures.NoTitle);
			SetContentView(Resource.Layout.writetag_dialog);
			int width = (int)(mainActivity.Resources.DisplayMetrics.WidthPixels*0.9);
			int height = (int)(mainActivity.Resources.DisplayMetrics.HeightPixels * 0.9);
			this.Window.SetLayout(width, ViewGroup.LayoutParams.WrapContent);

			// Logika6 data tags are shown by address and other tags by name. TagDef4 names get a
			// channel prefix only when the meter has more than one channel. DataTagDef6 names get
			// the channel name appended when the channel number is not 0.
			string tagName = (vtag.def is DataTagDef6) ? vtag.Address : vtag.Name;
			TextView nameBox = (TextView)FindViewById(Resource.Id.nameBox);
			if ( ( vtag.def is TagDef4 ) ) {
				if ( vtag.def.Meter.Channels.Length == 1 ) {
					nameBox.Text = tagName;
				} else {
					nameBox.Text = vtag.Channel.Name + "." + tagName;
				}
			} else if ( vtag.def is DataTagDef6 ) {
				nameBox.Text = tagName + ((vtag.Channel.No != 0) ? (" " + vtag.Channel.Name) : "");
			}

			TextView comment = (TextView)FindViewById(Resource.Id.commentBox);
			comment.Text = vtag.Description;

			edit = (EditText)FindViewById(Resource.Id.EditTagText);
			if ( vtag.def is DataTagDef ) {
				string valueEditText = InspectorApp.getTagDisplayValue(vtag.Name, vtag.Value, vtag.DisplayFormat);
				// A value ending in '?' is shown as an empty field.
				if ( valueEditText.EndsWith("?") ) {
					valueEditText = "";
				}
				edit.Text = valueEditText;
			} else if ( vtag.def is TagDef4 ) {
				edit.Text = InspectorApp.getTagDisplayValue(vtag.Name, vtag.Value, vtag.DisplayFormat);
			};

			if ( ( vtag.def as DataTagDef ).Kind == TagKind.Write ) {
				// Writable tags get a plain text keyboard with the whole text selected; a
				// background task asks for the soft keyboard after 200 ms.
				edit.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationVisiblePassword;
				edit.RequestFocus();
				edit.SetSelection(0, edit.Text.Length);
				Task.Run(() => {
					Thread.Sleep(200);
					InputMethodManager imm = (InputMethodManager)this.Context.GetSystemService(Context.InputMethodService);
					imm.ShowSoftInput(edit, ShowFlags.Implicit);
				});
				edit.SetOnEditorActionListener(this);
			} else {
				// Read-only tags get no input type, so no keyboard is offered.
				edit.InputType = Android.Text.InputTypes.Null;
			}

			operBox = (CheckBox)FindViewById(Resource.Id.OperBox);
			// The checkbox appears only for writable TagDef4 tags and starts from the tag's Oper
			// flag; its state is passed to WriteTag.
			if ( vtag.def is TagDef4 && ( (DataTagDef)vtag.def ).Kind == TagKind.Write ) {
				operBox.Visibility = ViewStates.Visible;
				operBox.Checked = vtag.Oper;
			} else {
				operBox.Visibility = ViewStates.Invisible;
			}

			okBtn = (Button)FindViewById(Resource.Id.OkCloseBtn);
			cancelBtn = (Button)FindViewById(Resource.Id.CloseCancelBtn);
			okBtn.SetOnClickListener(this);
			cancelBtn.SetOnClickListener(this);
			// Read-only tags keep only the cancel button, relabelled as a close button.
			if ( ( (DataTagDef)vtag.def ).Kind != TagKind.Write ) {
				okBtn.Visibility = ViewStates.Gone;
				cancelBtn.Text = "Закрыть";
			}

		}

	}
}
