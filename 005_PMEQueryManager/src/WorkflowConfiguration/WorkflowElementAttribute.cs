/*
 * Marks a class with one element name, allowed once per class and not inherited by subclasses.
 */
using System;

namespace PME.QueryManager.WorkflowConfiguration
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class WorkflowElementAttribute : Attribute
    {
        public WorkflowElementAttribute(string elementName)
        {
            this.ElementName = elementName;
        }

        public string ElementName { get; protected set; }
    }
}
