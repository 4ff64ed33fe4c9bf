// The outcome of verifying a license (Valid, BadSignature, Expired, MachineMismatch, Malformed):
// Core's LicenseCheck itself, under the name the UI uses.
global using LicenseValidity = PelteTix.Core.LicenseCheck;
