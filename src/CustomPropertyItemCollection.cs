/*
 * Represents a custom property whose value is a list of items. It owns a CustomPropertyItems of
 * rows plus a template CustomPropertyCollection, which each CustomPropertyItem created with those
 * rows copies when it is built. The COM members of IViCustomPropertyItemCollection follow one
 * sequence: if STAInvoker requires it, the call is moved to the STA thread; otherwise an
 * AutomationFlag is held, IsValid is checked, and the call is forwarded to the
 * ICustomPropertyInternal or ICustomPropertyItemCollectionInternal member. The type reports itself
 * as CustomPropertyCollection with a string property type. Serialization adds the items and
 * template to the base data, and property grids get a
 * CustomPropertyItemCollectionPropertyDescriptor.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

using System.ComponentModel;
using System.ComponentModel.Design;
using torneTec.Common.Automation;
using torneTec.Common.Types.Automation;
using torneTec.Visualization;
using torneTec.Visualization.Automation;
using torneTec.Visualization.Automation.Interactive;
using torneTec.Visualization.Automation.Internal;
using torneTec.Visualization.Automation.Layouter;
using torneTec.Visualization.Automation.UserData;

namespace torneTec.Visualization.Layouter
{
    [Serializable]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IViCustomPropertyItemCollection))]
    public class CustomPropertyItemCollection : CustomProperty, IViCustomPropertyItemCollection, ICustomPropertyItemCollectionInternal
    {
        /// <summary>
        /// Checked first by every COM member; when InvokeRequired is true, the same member is
        /// re-entered through it, and the rest of the body runs only when no marshalling is
        /// required.
        /// </summary>
        private STAInvoker m_STAInvoker = new STAInvoker();

        /// <summary>
        /// Holds the properties that new rows copy; the copy happens in the CustomPropertyItem
        /// constructor, so later edits to the template are not pushed into rows that already exist.
        /// </summary>
        private readonly CustomPropertyCollection template;

        #region IViCustomPropertyItemCollection Members

        string IViCustomPropertyItemCollection.Category
        {
            get
            {
                // On the wrong thread, the getter is re-entered through the invoker and its result
                // is returned; the re-entered call then takes the path below.
                if (m_STAInvoker.InvokeRequired)
                {
                    var pm = new STAInvoker.STACallWrapper<string>(() => ((IViCustomPropertyItemCollection)this).Category);
                    return m_STAInvoker.Call(pm);
                }

                // The flag is disposed when the block exits, on return as well as when the
                // COMException is thrown.
                using (new AutomationFlag(true))
                {
                    // IsValid is inherited from CustomProperty; when it is false, every member
                    // here throws rather than touching the property.
                    if (IsValid)
                    {
                        // The cast to ICustomPropertyInternal reaches the shared CustomProperty
                        // implementation instead of recursing into this COM member.
                        return ((ICustomPropertyInternal)this).Category;
                    }
                    throw new COMException("Object is invalid.");
                }
            }
            set
            {
                if (m_STAInvoker.InvokeRequired)
                {
                    // Setters use the void wrapper and pass value as its argument; the return that
                    // follows keeps this thread from also running the setter body.
                    var pm = new STAInvoker.STACallWrapperVoid<string>(value => ((IViCustomPropertyItemCollection)this).Category = value);
                    m_STAInvoker.Call(pm, value);
                    return;
                }

                using (new AutomationFlag(true))
                {
                    if (IsValid)
                    {
                        ((ICustomPropertyInternal)this).Category = value;
                        // Without this return, a successful assignment would fall through to the
                        // throw.
                        return;
                    }
                    throw new COMException("Object is invalid.");
                }
            }
        }

        /// <summary>
        /// Same marshal, flag, validity and forward order as Category, applied to Description.
        /// </summary>
        string IViCustomPropertyItemCollection.Description
        {
            get
            {
                if (m_STAInvoker.InvokeRequired)
                {
                    var pm = new STAInvoker.STACallWrapper<string>(() => ((IViCustomPropertyItemCollection)this).Description);
                    return m_STAInvoker.Call(pm);
                }

                using (new AutomationFlag(true))
                {
                    if (IsValid)
                    {
                        return ((ICustomPropertyInternal)this).Description;
                    }
                    throw new COMException("Object is invalid.");
                }
            }
            set
            {
                if (m_STAInvoker.InvokeRequired)
                {
                    var pm = new STAInvoker.STACallWrapperVoid<string>(value => ((IViCustomPropertyItemCollection)this).Description = value);
                    m_STAInvoker.Call(pm, value);
                    return;
                }

                using (new AutomationFlag(true))
                {
                    if (IsValid)
                    {
                        ((ICustomPropertyInternal)this).Description = value;
                        return;
                    }
                    throw new COMException("Object is invalid.");
                }
            }
        }

        /// <summary>
        /// Read-only over COM; a caller can change the rows through the returned object but cannot
        /// replace it.
        /// </summary>
        IViCustomPropertyItems IViCustomPropertyItemCollection.Items
        {
            get
            {
                if (m_STAInvoker.InvokeRequired)
                {
                    var pm = new STAInvoker.STACallWrapper<IViCustomPropertyItems>(() => ((IViCustomPropertyItemCollection)this).Items);
                    return m_STAInvoker.Call(pm);
                }

                using (new AutomationFlag(true))
                {
                    if (IsValid)
                    {
                        // The internal view returns the same Items instance, which is cast to the
                        // COM interface.
                        return (IViCustomPropertyItems)((ICustomPropertyItemCollectionInternal)this).Items;
                    }
                    throw new COMException("Object is invalid.");
                }
            }
        }

        /// <summary>
        /// Same pattern as Category; the name is read and written through ICustomPropertyInternal.
        /// </summary>
        string IViCustomPropertyItemCollection.Name
        {
            get
            {
                if (m_STAInvoker.InvokeRequired)
                {
                    var pm = new STAInvoker.STACallWrapper<string>(() => ((IViCustomPropertyItemCollection)this).Name);
                    return m_STAInvoker.Call(pm);
                }

                using (new AutomationFlag(true))
                {
                    if (IsValid)
                    {
                        return ((ICustomPropertyInternal)this).Name;
                    }
                    throw new COMException("Object is invalid.");
                }
            }
            set
            {
                if (m_STAInvoker.InvokeRequired)
                {
                    var pm = new STAInvoker.STACallWrapperVoid<string>(value => ((IViCustomPropertyItemCollection)this).Name = value);
                    m_STAInvoker.Call(pm, value);
                    return;
                }

                using (new AutomationFlag(true))
                {
                    if (IsValid)
                    {
                        ((ICustomPropertyInternal)this).Name = value;
                        return;
                    }
                    throw new COMException("Object is invalid.");
                }
            }
        }

        /// <summary>
        /// Same pattern as Category, applied to the read-only flag of the collection property
        /// itself.
        /// </summary>
        bool IViCustomPropertyItemCollection.ReadOnly
        {
            get
            {
                if (m_STAInvoker.InvokeRequired)
                {
                    var pm = new STAInvoker.STACallWrapper<bool>(() => ((IViCustomPropertyItemCollection)this).ReadOnly);
                    return m_STAInvoker.Call(pm);
                }

                using (new AutomationFlag(true))
                {
                    if (IsValid)
                    {
                        return ((ICustomPropertyInternal)this).ReadOnly;
                    }
                    throw new COMException("Object is invalid.");
                }
            }
            set
            {
                if (m_STAInvoker.InvokeRequired)
                {
                    var pm = new STAInvoker.STACallWrapperVoid<bool>(value => ((IViCustomPropertyItemCollection)this).ReadOnly = value);
                    m_STAInvoker.Call(pm, value);
                    return;
                }

                using (new AutomationFlag(true))
                {
                    if (IsValid)
                    {
                        ((ICustomPropertyInternal)this).ReadOnly = value;
                        return;
                    }
                    throw new COMException("Object is invalid.");
                }
            }
        }

        /// <summary>
        /// Same pattern as Category, applied to Tag.
        /// </summary>
        string IViCustomPropertyItemCollection.Tag
        {
            get
            {
                if (m_STAInvoker.InvokeRequired)
                {
                    var pm = new STAInvoker.STACallWrapper<string>(() => ((IViCustomPropertyItemCollection)this).Tag);
                    return m_STAInvoker.Call(pm);
                }

                using (new AutomationFlag(true))
                {
                    if (IsValid)
                    {
                        return ((ICustomPropertyInternal)this).Tag;
                    }
                    throw new COMException("Object is invalid.");
                }
            }
            set
            {
                if (m_STAInvoker.InvokeRequired)
                {
                    var pm = new STAInvoker.STACallWrapperVoid<string>(value => ((IViCustomPropertyItemCollection)this).Tag = value);
                    m_STAInvoker.Call(pm, value);
                    return;
                }

                using (new AutomationFlag(true))
                {
                    if (IsValid)
                    {
                        ((ICustomPropertyInternal)this).Tag = value;
                        return;
                    }
                    throw new COMException("Object is invalid.");
                }
            }
        }

        /// <summary>
        /// Read-only over COM; the template's contents are edited through the returned collection.
        /// </summary>
        IViCustomPropertyCollection IViCustomPropertyItemCollection.Template
        {
            get
            {
                if (m_STAInvoker.InvokeRequired)
                {
                    var pm = new STAInvoker.STACallWrapper<IViCustomPropertyCollection>(() => ((IViCustomPropertyItemCollection)this).Template);
                    return m_STAInvoker.Call(pm);
                }

                using (new AutomationFlag(true))
                {
                    if (IsValid)
                    {
                        // The internal view returns the template field, which is cast to the COM
                        // collection interface.
                        return (IViCustomPropertyCollection)((ICustomPropertyItemCollectionInternal)this).Template;
                    }
                    throw new COMException("Object is invalid.");
                }
            }
        }

        /// <summary>
        /// Same pattern as Category, applied to Visible.
        /// </summary>
        bool IViCustomPropertyItemCollection.Visible
        {
            get
            {
                if (m_STAInvoker.InvokeRequired)
                {
                    var pm = new STAInvoker.STACallWrapper<bool>(() => ((IViCustomPropertyItemCollection)this).Visible);
                    return m_STAInvoker.Call(pm);
                }

                using (new AutomationFlag(true))
                {
                    if (IsValid)
                    {
                        return ((ICustomPropertyInternal)this).Visible;
                    }
                    throw new COMException("Object is invalid.");
                }
            }
            set
            {
                if (m_STAInvoker.InvokeRequired)
                {
                    var pm = new STAInvoker.STACallWrapperVoid<bool>(value => ((IViCustomPropertyItemCollection)this).Visible = value);
                    m_STAInvoker.Call(pm, value);
                    return;
                }

                using (new AutomationFlag(true))
                {
                    if (IsValid)
                    {
                        ((ICustomPropertyInternal)this).Visible = value;
                        return;
                    }
                    throw new COMException("Object is invalid.");
                }
            }
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of <see cref="CustomPropertyItemCollection"/>.
        /// </summary>
        public CustomPropertyItemCollection()
        {
            // This object is passed in as the owner, which is the link a CustomPropertyItem
            // follows to find the template and to report value changes.
            Items = new CustomPropertyItems(this);
            // Created with IsCollectionSupported false, matching the collection each
            // CustomPropertyItem makes for its own properties.
            template = new CustomPropertyCollection() { IsCollectionSupported = false };
        }

        /// <summary>
        /// Serialization constructor.
        /// </summary>
        /// <param name="info">The representation of serialized object.</param>
        /// <param name="context">The serialization context.</param>
        public CustomPropertyItemCollection(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the same keys that GetObjectData writes; the version value written there is
            // not read here.
            Items = info.GetValue<CustomPropertyItems>("CustomPropertyItemCollection.Items");
            template = info.GetValue<CustomPropertyCollection>("CustomPropertyItemCollection.TemplateItems");
        }

        /// <summary>
        ///     Gets the collection of custom property collection items. A custom property collection item has the same attributes
        ///     as a custom property.
        /// </summary>
        public CustomPropertyItems Items { get; }

        /// <summary>
        /// Gets the property type of the custom property.
        /// </summary>
        public override Type PropertyType
        {
            // Fixed to string no matter what the rows contain.
            get { return typeof(string); }
        }

        /// <summary>
        ///  Gets the template for every custom property item that is part of custom property collection item collection. A custom property collection item has the same attributes as a custom property.
        /// </summary>
        public CustomPropertyCollection Template
        {
            // Returns the live template instance rather than a copy, so changes made through it
            // affect rows created afterwards.
            get { return template; }
        }

        /// <summary>
        /// Gets the type of the custom property at runtime.
        /// </summary>
        public override CustomPropertyTypeConst Type
        {
            get
            {
                // Constant for every instance, so code that switches on Type can pick out
                // collection properties.
                return CustomPropertyTypeConst.CustomPropertyCollection;
            }
        }

        /// <summary>
        /// Both internal views hand out the same objects as the public properties.
        /// </summary>
        ICustomPropertyItemsInternal ICustomPropertyItemCollectionInternal.Items { get { return Items; } }
        ICustomPropertyCollectionInternal ICustomPropertyItemCollectionInternal.Template { get { return template; } }

        /// <summary>
        /// Populates a <see cref="T:System.Runtime.Serialization.SerializationInfo" /> with the data needed to serialize the target object.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo" /> to populate with data.</param>
        /// <param name="context">The destination (see <see cref="T:System.Runtime.Serialization.StreamingContext" />) for this serialization.</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base data is written first so the base serialization constructor can read it before
            // this type's keys are read.
            base.GetObjectData(info, context);
            // Version 1 is stored next to the data.
            info.AddValue("CustomPropertyItemCollection.Version", 1);
            info.AddValue("CustomPropertyItemCollection.Items", Items);
            info.AddValue("CustomPropertyItemCollection.TemplateItems", template);
        }

        #region SPECIAL METHODS

        /// <summary>
        /// Creates a new property descriptor for this property.
        /// </summary>
        /// <returns>
        /// The custom descriptor.
        /// </returns>
        protected override PropertyDescriptor CreatePropertyDescriptor()
        {
            // Built with the current Name and an empty attribute array, so the descriptor gets no
            // extra attributes from here.
            return new CustomPropertyItemCollectionPropertyDescriptor(this, Name, new Attribute[0]);
        }

        #endregion
    }
}
