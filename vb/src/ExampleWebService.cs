using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Web;
using System.Web.Services;

[WebService(Namespace="flashremoting_vb.samples.webservice")]
public class ExampleWebService : System.Web.Services.WebService
{
	public ExampleWebService()
	{
		InitializeComponent();
	}

	public void Initialize()
	{
		InitializeComponent();
	}

	/// <summary>
	/// CacheDuration keeps each response for 9600 seconds, so calls within that time get the cached
	/// string.
	/// </summary>
	[WebMethod(Description="Returns a string Message", CacheDuration=9600)]
	public string GetMessage() {
		string msg = "Wow, Flash Knows Web Services!";
		return msg;
	}

	/// <summary>
	/// Results are cached per cardNumber value for 9600 seconds, so repeated checks of one number
	/// reuse the first answer.
	/// </summary>
	[WebMethod(Description="Checks if Credit Card number supplied is valid.  Returns Boolean", CacheDuration=9600)]
	public bool VerifyCreditCard(string cardNumber) {
		bool result = true;
		// Length counts every character, including separators such as dashes, so "1234-5678-90"
		// passes this test.
		if (cardNumber.Length < 12) {
			result = false;
		} else {
			// Check for odd sequence
			System.Array cNum = cardNumber.ToCharArray();
			for (int i = 0; i <= cNum.Length - 1; i++) {
				if (cNum.GetValue(i).ToString() == "7" && i < cNum.Length - 1 && cNum.GetValue(i + 1).ToString() == "-") {
					result = false;
					break;
				}
			}
		}
		return result;
	}

	// BEGIN DESIGNER GENERATED CODE
	//Required by the Web Services Designer
	private System.ComponentModel.IContainer components;

	[DebuggerStepThrough()]
	private void InitializeComponent()
	{
		components = new System.ComponentModel.Container();
	}

	protected override void Dispose(bool disposing)
	{
		// CODEGEN: This method is required by the Web Services Designer
		//Do not modify it using the code editor.
		if (disposing && components != null) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}
	// END DESIGNER GENERATED CODE
}
