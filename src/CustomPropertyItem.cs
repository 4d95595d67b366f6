/*
 * Holds one item, or row, of custom properties inside a custom property item collection. The
 * constructor fills its own CustomPropertyCollection from the owning collection's template. Each
 * COM member on IViCustomPropertyItem works in the same order: if STAInvoker requires it, the call
 * is moved to the STA thread; otherwise an AutomationFlag is held, validity is checked, and the
 * call goes to the matching ICustomPropertyItemInternal member, which reads items directly.
 * PropertyChanged events from the contained properties are passed on with this item as sender.
 * Value changes are reported up to the owner's CustomProperties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

using torneTec.Common.Automation;
using torneTec.Common.Automation.Enums;
using torneTec.Common.Types.Automation;
using torneTec.Visualization;
using torneTec.Visualization.Automation;
using torneTec.Visualization.Automation.Data;
using torneTec.Visualization.Automation.Interactive;
using torneTec.Visualization.Automation.Internal;
using torneTec.Visualization.Automation.UserData;

namespace torneTec.Visualization.Layouter
{
    [Serializable]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IViCustomPropertyItem))]
    [TypeConverter(typeof(CustomPropertyItemTypeConverter))]
    public class CustomPropertyItem : MarshalByRefObject, IViCustomPropertyItem, IEnumerable<CustomProperty>, IEnumerable, INotifyPropertyChanged, ICustomPropertyItemInternal, ISerializable
    {
        /// <summary>
        /// Each COM entry point checks InvokeRequired first and, when it is true, re-enters the
        /// same member through this invoker, so the code after that check runs only when no
        /// marshalling is required.
        /// </summary>
        private STAInvoker m_STAInvoker = new STAInvoker();

        /// <summary>
        /// Set once, either by the public constructor with IsCollectionSupported false or by
        /// deserialization; counting, indexing and enumeration all read from it.
        /// </summary>
        private readonly CustomPropertyCollection items;
        /// <summary>
        /// Kept as a plain list rather than a field-like event so the accessors can see when the
        /// first subscriber arrives and the last one leaves; the list is copied to an array before
        /// raising, so a handler may unsubscribe while being called.
        /// </summary>
        private readonly List<PropertyChangedEventHandler> propertyChangedInvocationList = new List<PropertyChangedEventHandler>();
        #region IViCustomPropertyItem Members

        int IViCustomPropertyItem.Count
        {
            get
            {
                // On the wrong thread, the same getter is re-entered through the invoker and its
                // result is returned, and that re-entered call then takes the path below.
                if (m_STAInvoker.InvokeRequired)
                {
                    var pm = new STAInvoker.STACallWrapper<int>(() => ((IViCustomPropertyItem)this).Count);
                    return m_STAInvoker.Call(pm);
                }

                // The flag is disposed when the block exits, both on return and on the
                // COMException path.
                using (new AutomationFlag(true))
                {
                    if (IsValid)
                    {
                        return ((ICustomPropertyItemInternal)this).Count;
                    }
                    // Reached when items is null or reports itself invalid.
                    throw new COMException("Object is invalid.");
                }
            }
        }

        IEnumerator IViCustomPropertyItem.GetEnumerator()
        {
            if (m_STAInvoker.InvokeRequired)
            {
                // The wrapper holds this same explicit interface method as a method group, so the
                // marshalled call runs this check again on the target thread.
                var pm = new STAInvoker.STACallWrapper<IEnumerator>(((IViCustomPropertyItem)this).GetEnumerator);
                return m_STAInvoker.Call(pm);
            }

            using (new AutomationFlag(true))
            {
                if (IsValid)
                {
                    // Returns a GenericEnumeratorWrapper around the items enumerator, not the raw
                    // enumerator that the IEnumerable implementations return.
                    return ((ICustomPropertyItemInternal)this).GetEnumerator();
                }
                throw new COMException("Object is invalid.");
            }
        }

        object IViCustomPropertyItem.Item(int Index)
        {
            if (m_STAInvoker.InvokeRequired)
            {
                var pm = new STAInvoker.STACallWrapper<object, int>(((IViCustomPropertyItem)this).Item);
                // Index is passed to the invoker together with the wrapper, so the re-entered call
                // gets the same argument.
                return m_STAInvoker.Call(pm, Index);
            }

            using (new AutomationFlag(true))
            {
                if (IsValid)
                {
                    // There is no range check here; the index goes straight to the items indexer,
                    // so out-of-range behaviour is that collection's.
                    return ((ICustomPropertyItemInternal)this).Item(Index);
                }
                throw new COMException("Object is invalid.");
            }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of <see cref="CustomPropertyItem"/>.
        /// </summary>
        public CustomPropertyItem(CustomPropertyItems customPropertyItems)
        {
            items = new CustomPropertyCollection() { IsCollectionSupported = false };
            // Must be assigned before the Name setter runs at the end of the constructor, because
            // that setter uses the owner to fix up the name.
            CustomPropertyItems = customPropertyItems;
            // A null owner, an owner with no item collection, or a null template all leave the
            // item with no properties.
            if (CustomPropertyItems?.CustomPropertyItemCollection?.Template != null)
            {
                foreach (var templateCustomProperty in CustomPropertyItems.CustomPropertyItemCollection.Template)
                {
                    // Each template property is recreated from its type, name and value, and then
                    // its category, description, read-only flag and visibility are copied onto the
                    // new property.
                    var customProperty = items.Add(templateCustomProperty.Type, templateCustomProperty.Name, templateCustomProperty.PropertyValue);
                    customProperty.Category = templateCustomProperty.Category;
                    customProperty.Description = templateCustomProperty.Description;
                    customProperty.ReadOnly = templateCustomProperty.ReadOnly;
                    customProperty.Visible = templateCustomProperty.Visible;
                    // Enum values are carried over only when both the template entry and the new
                    // property are CustomPropertyEnum.
                    if (templateCustomProperty is CustomPropertyEnum templateCustomPropertyEnum
                        && customProperty is CustomPropertyEnum customPropertyEnum)
                    {
                        customPropertyEnum.EnumValues = templateCustomPropertyEnum.EnumValues;
                    }
                }
            }
            // Goes through the setter, so with an owner the stored name is whatever FixUpName
            // returns for "Item"; without an owner it stays "Item".
            Name = "Item";
            // Hooked after the template copy, so adding the template properties happens before
            // this handler is attached.
            InitializeEvents();
        }

        /// <summary>
        ///  Gets the CustomPropertyItems that contains this CustomPropertyItem.
        /// </summary>
        public CustomPropertyItems CustomPropertyItems { get; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            // Never returns null; a null field, which deserialization can restore, reads as an
            // empty string.
            get { return name ?? string.Empty; }
            set { name = CustomPropertyItems != null ? CustomPropertyItems.FixUpName(value) : value; }
        }

        int ICustomPropertyItemInternal.Count
        {
            get { return items.Count; }
        }

        private bool IsValid
        {
            // Every COM member throws COMException when this is false.
            get { return items != null && items.IsValid; }
        }

        private string name;

        /// <summary>
        /// Populates a <see cref="T:System.Runtime.Serialization.SerializationInfo" /> with the data needed to serialize the target object.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo" /> to populate with data.</param>
        /// <param name="context">The destination (see <see cref="T:System.Runtime.Serialization.StreamingContext" />) for this serialization.</param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Writes the raw name field, which may be null, rather than Name; the three keys must
            // match the ones read by the serialization constructor.
            info.AddValue("CustomPropertyItem.CustomPropertyItems", CustomPropertyItems);
            info.AddValue("CustomPropertyItem.CustomPropertyCollection", items);
            info.AddValue("CustomPropertyItem.Name", name);
        }

        /// <summary>
        /// Serialization constructor.
        /// </summary>
        /// <param name="info">The representation of serialized object.</param>
        /// <param name="context">The serialization context.</param>
        protected CustomPropertyItem(SerializationInfo info, StreamingContext context)
        {
            // The name goes straight into the field here, so FixUpName is not applied again on
            // deserialization.
            CustomPropertyItems = info.GetValue<CustomPropertyItems>("CustomPropertyItem.CustomPropertyItems");
            items = info.GetValue<CustomPropertyCollection>("CustomPropertyItem.CustomPropertyCollection");
            name = info.GetString("CustomPropertyItem.Name");
            // The public constructor is not run on this path, so the items value-changed hook has
            // to be made again here; field initializers still give a fresh invoker and an empty
            // handler list.
            InitializeEvents();
        }

        #region Methods

        /// <summary>
        /// Gets the string representation of <see cref="CustomPropertyItem" />
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Only the first property named exactly "Name" is checked; for example, if it is a
            // string property holding "Pump 1", the result is "Pump 1", and if it is empty or not
            // a CustomPropertyString, the result falls back to Name.
            if (items.FirstOrDefault(i => i.Name == "Name") is CustomPropertyString nameProperty)
            {
                var value = nameProperty.PropertyValue as string ?? string.Empty;
                return string.IsNullOrEmpty(value) ? Name : value;
            }
            return Name;
        }

        #endregion
        #region CustomPropertyItem Events

        private void CustomPropertyItemCollectionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The property's event arguments are passed on unchanged, but the sender becomes this
            // item instead of the property.
            foreach (var handler in propertyChangedInvocationList.ToArray())
            {
                handler.Invoke(this, e);
            }
        }

        #endregion

        #region INotifyPropertyChanged members
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add
            {
                // Only the first subscriber hooks each property, so a property never gets this
                // forwarder attached more than once however many handlers are added.
                if (propertyChangedInvocationList.Count == 0 && items != null)
                {
                    foreach (var property in items)
                    {
                        property.PropertyChanged += CustomPropertyItemCollectionPropertyChanged;
                    }
                }

                // The same handler added twice is stored twice and is called twice per event.
                propertyChangedInvocationList.Add(value);
            }
            remove
            {
                // List.Remove takes out only one occurrence; once the list is empty, each property
                // is unhooked.
                propertyChangedInvocationList.Remove(value);
                if (propertyChangedInvocationList.Count == 0 && items != null)
                {
                    foreach (var property in items)
                    {
                        property.PropertyChanged -= CustomPropertyItemCollectionPropertyChanged;
                    }
                }
            }
        }
        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The name of the changed property.</param>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = "")
        {
            // A new PropertyChangedEventArgs is built for each handler; with no argument,
            // propertyName is the calling member's name.
            foreach (var handler in propertyChangedInvocationList.ToArray())
            {
                handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region SPECIAL METHODS
        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="IEnumerator"/> object that can be used to iterate through the collection.
        /// </returns>
        IEnumerator ICustomPropertyItemInternal.GetEnumerator()
        {
            // Wrapping the generic enumerator gives COM callers a non-generic IEnumerator.
            return new GenericEnumeratorWrapper(items.GetEnumerator());
        }

        object ICustomPropertyItemInternal.Item(int index)
        {
            // Returns the property at that position boxed as object, with no validity or range
            // check of its own.
            return items[index];
        }

        IEnumerator<CustomProperty> IEnumerable<CustomProperty>.GetEnumerator()
        {
            return items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
        #endregion
        private void InitializeEvents()
        {
            if (items != null)
            {
                // Subscribed once per construction path and never removed in this class.
                items.CustomPropertyValueChanged += Items_CustomPropertyValueChanged;
            }
        }

        private void Items_CustomPropertyValueChanged(object? sender, CustomPropertyValueChangedEventArgs e)
        {
            // Every value change is reported to the owner's CustomProperties as a ValueChanged on
            // PropertyValue for the changed property; if any link in the chain is null, the notice
            // is dropped without error.
            CustomPropertyItems?.CustomPropertyItemCollection?.CustomProperties?.OnCustomPropertyChanged(e.CustomProperty, nameof(CustomProperty.PropertyValue), CustomPropertyChangedAction.ValueChanged);
        }
    }
}
