/*
 * Builds a Manufacturer with a null service, callback and context check, passing true for both
 * remaining flags and the given language choice.
 */
using System;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal sealed class ManufacturerUiAutomationPreview : Manufacturer
    {
        internal ManufacturerUiAutomationPreview(bool english) : base(true,english,(IManufacturerService)null,true,(Action<string>)null,(Func<bool>)null) { }
    }
}
