using System;
using System.ComponentModel;
using Iot.Messaging;

namespace nsoftware.LorviRex {
/// <summary>
/// The licence provider of the Mqtt component (product code 10), as AmqpclassicExtraValues: at
/// run time the key saved in the licence context becomes the component's RuntimeLicense;
/// otherwise a key found by LicenseKeyLookup is saved into the context.
/// </summary>
sealed class MqttExtraValues : System.ComponentModel.LicenseProvider {
  public override System.ComponentModel.License GetLicense(LicenseContext context, System.Type type, object instance, bool allowExceptions) {
    int _length = 0;
    LicenseKey l = null;

    if(context == null) { return null; }

    if(context.UsageMode == LicenseUsageMode.Runtime){
      string key = null;
      try {
        key = context.GetSavedLicenseKey(type, null);
      }
      catch(System.Security.SecurityException) {}

      if(key != null) {
        l = new LicenseKey(System.Text.Encoding.Default.GetBytes(key + "\0"));
        ((Mqtt) instance).RuntimeLicense = key;
      }
      if(l != null) {
        return l;
      }
    }

    if(l == null) {
      string key = null;
      try {
        key = LicenseKeyLookup.Check(10, type, ref _length);
      } catch (Exception) {}
      if(key != null) {
        context.SetSavedLicenseKey(type, key);
      }
    }

    return new LicenseKey(null);
  }
}

[global::System.Runtime.InteropServices.ComVisible(false)]
public class AboutMqttTypeEditor : BaseTypeEditor {
  public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, Object value) {
    return EditProductValue(10, context, provider, value);
  }
}
}
