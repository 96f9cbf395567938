/*
 * Shows a masked PIN box and closes only when the trimmed PIN has at least eight characters,
 * leaving that value in pinCode for whoever opened the form.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Daltatix.Crypto
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
            this.txtPin.UseSystemPasswordChar = PasswordPropertyTextAttribute.Yes.Password;
        }

        public string pinCode { get; set; }
        private void btInputPIN_Click(object sender, EventArgs e)
        {
            // The value is stored before it is checked, so after a rejected attempt pinCode still
            // holds the empty or short text.
            pinCode = txtPin.Text.Trim();
            if (String.IsNullOrEmpty(pinCode))
                MessageBox.Show("Mã PIN không được để trống");
            else
                if (pinCode.Length < 8)
                    MessageBox.Show("Mã PIN có độ dài lớn hơn hoặc bằng 8 ký tự ");
                else { 
                    this.Close();
                }
        }
    }
}
