/*
 * Exposes the active-ingredient editor's field checks inside this assembly by passing each call
 * unchanged to ActiveIngredientInputValidator, so every returned value, any normalisation and any
 * exception come from that validator. Callers hand in raw field text, or a nullable date for the
 * retrieval day, and get back the value to store. The strength check takes its unit alongside the
 * number.
 */
using System;
using PharmacyManagement.Application;

namespace telvitia
{
  internal static class ActiveIngredientEditorValidation
  {
    internal static string RequiredArabicName(string value)
    {
      return ActiveIngredientInputValidator.RequiredArabicName(value);
    }

    internal static string OptionalLatinName(string value)
    {
      return ActiveIngredientInputValidator.OptionalLatinName(value);
    }

    internal static decimal? OptionalStrength(string value, string unit)
    {
      return ActiveIngredientInputValidator.OptionalStrength(value, unit);
    }

    internal static string RequiredEvidenceTitle(string value)
    {
      return ActiveIngredientInputValidator.RequiredEvidenceTitle(value);
    }

    internal static string OptionalPublisher(string value)
    {
      return ActiveIngredientInputValidator.OptionalPublisher(value);
    }

    internal static string OptionalEvidenceUrl(string value)
    {
      return ActiveIngredientInputValidator.OptionalEvidenceUrl(value);
    }

    internal static DateTime? OptionalRetrievedOn(DateTime? value)
    {
      return ActiveIngredientInputValidator.OptionalRetrievedOn(value);
    }
  }
}
