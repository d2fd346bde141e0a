/*
 * Implements ICustomTypeDescriptor for derived classes by forwarding almost every query to
 * TypeDescriptor's static lookups keyed on the runtime type. As a result, attributes, converters,
 * editors, events and properties are those declared on the concrete subclass. Only two answers
 * depend on the instance: the component name, which the subclass supplies, and the property owner,
 * which is the instance itself.
 */
namespace CustomTypeDescriptors {
    using System;
    using System.ComponentModel;
    
    
    internal abstract class CustomTypeDescriptorBase : ICustomTypeDescriptor {
        
        System.ComponentModel.AttributeCollection System.ComponentModel.ICustomTypeDescriptor.GetAttributes() {
            // GetType() yields the most derived type, so a subclass reports its own metadata.
            // Passing a Type rather than this keeps TypeDescriptor from calling back into this
            // descriptor.
            return TypeDescriptor.GetAttributes(this.GetType());
        }
        
        string System.ComponentModel.ICustomTypeDescriptor.GetClassName() {
            return TypeDescriptor.GetClassName(this.GetType());
        }
        
        string System.ComponentModel.ICustomTypeDescriptor.GetComponentName() {
            // Returned unchanged from the subclass, including a null value.
            return this.ComponentName;
        }
        
        System.ComponentModel.TypeConverter System.ComponentModel.ICustomTypeDescriptor.GetConverter() {
            return TypeDescriptor.GetConverter(this.GetType());
        }
        
        System.ComponentModel.EventDescriptor System.ComponentModel.ICustomTypeDescriptor.GetDefaultEvent() {
            return TypeDescriptor.GetDefaultEvent(this.GetType());
        }
        
        System.ComponentModel.PropertyDescriptor System.ComponentModel.ICustomTypeDescriptor.GetDefaultProperty() {
            return TypeDescriptor.GetDefaultProperty(this.GetType());
        }
        
        object System.ComponentModel.ICustomTypeDescriptor.GetEditor(Type editorBaseType) {
            return TypeDescriptor.GetEditor(this.GetType(), editorBaseType);
        }
        
        System.ComponentModel.EventDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetEvents(System.Attribute[] attributes) {
            return TypeDescriptor.GetEvents(this.GetType(), attributes);
        }
        
        System.ComponentModel.EventDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetEvents() {
            return TypeDescriptor.GetEvents(this.GetType());
        }
        
        System.ComponentModel.PropertyDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetProperties(System.Attribute[] attributes) {
            // The attribute array filters the type's properties, so only those carrying matching
            // attributes are returned.
            return TypeDescriptor.GetProperties(this.GetType(), attributes);
        }
        
        System.ComponentModel.PropertyDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetProperties() {
            return TypeDescriptor.GetProperties(this.GetType());
        }
        
        object System.ComponentModel.ICustomTypeDescriptor.GetPropertyOwner(System.ComponentModel.PropertyDescriptor propertyDescriptor) {
            // Every descriptor, whatever property it names, resolves to this instance for getting
            // and setting values.
            return this;
        }
        
        /// <summary>
        /// Each concrete subclass must supply this name.
        /// </summary>
        protected abstract string ComponentName { get; }
    }
}
