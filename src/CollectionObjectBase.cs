using System;

namespace ImageDiags
{
    // Common methods available to objects in the Collection namespace

    public class CollectionObjectBase
    {
        public CollectionObjectBase()
        {

        }

        // Gets the value of a class property by name.
        public string getPropertyValue(string propertyName)
        {
            string value = string.Empty;

            try
            {
                // Returns empty for an unknown name or a non-string property. A string property
                // that holds null returns null.
                value = (string)GetType().GetProperty(propertyName).GetValue(this, null);

                return value;
            }
            catch(Exception)
            {
                return value;
            }
        }

        // Sets the value of a class property by name.
        public void setPropertyValue(string propertyName, string valueToSet)
        {
            try
            {
                // Failures, such as an unknown name, a non-string type or no setter, are swallowed
                // and the property is left unchanged.
                GetType().GetProperty(propertyName).SetValue(this, valueToSet);
            }
            catch(Exception) {/* The attempt to set a property is really more for debugging purposes and not as far as functionality to prevent crashes. */}
        }
    }
}
