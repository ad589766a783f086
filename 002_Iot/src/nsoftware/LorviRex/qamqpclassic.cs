/*
 * Provides a license provider and an "about" type editor for Amqpclassic. At runtime it reads the
 * key saved in the license context, wraps it as a license and gives the key to the instance;
 * otherwise it looks a key up, saves it in the context and returns an empty-key license.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using nsoftware.LorviRex;
using Iot.Messaging;

namespace nsoftware.LorviRex {
sealed class AmqpclassicExtraValues : System.ComponentModel.LicenseProvider {
  public override System.ComponentModel.License GetLicense(LicenseContext context, System.Type type, object instance, bool allowExceptions) {
    int _length = 0;
    LicenseKey l = null;

    if(context == null) { return null; }

    if(context.UsageMode == LicenseUsageMode.Runtime){
      string key = null;
      try {
        // A SecurityException leaves key null, which falls through to the lookup path.
        key = context.GetSavedLicenseKey(type, null);             
      }
      catch(System.Security.SecurityException) {}
      
      if(key != null) {
        // The key's bytes get a trailing NUL before wrapping.
        l = new LicenseKey(System.Text.Encoding.Default.GetBytes(key + "\0"));                    
        ((Amqpclassic) instance).RuntimeLicense = key;
      }
      if(l != null) {        
        return l;
      }
    }

    if(l == null) {
      string key = null;
      try {
        // Any lookup failure is swallowed; only a non-null key is saved.
        key = LicenseKeyLookup.Check(40, type, ref _length);
      } catch (Exception) {}             
      if(key != null) {
        context.SetSavedLicenseKey(type, key);
      }        
    }

    // This path returns a null-key license whether or not a key was found.
    return new LicenseKey(null);
  }
}
[global::System.Runtime.InteropServices.ComVisible(false)]
public class AboutAmqpclassicTypeEditor : BaseTypeEditor {
  public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, Object value) {
    // Passes the same code, 40, as the lookup.
    return EditProductValue(40, context, provider, value);
  }
}
} 
