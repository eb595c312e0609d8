/*
 * A mutable asset record with seven public fields, compared by value: Equals matches all seven,
 * GetHashCode XORs their hashes, and ToString shows all but Label and IsActive.
 */
namespace SshClient {
  internal sealed class Asset {
    public int Id;
    public string Label;
    public string Location;
    public bool IsActive;
    public string Model;
    public string Manufacturer;
    public string SerialNumber;

    public Asset(int id, string label, string location, bool isActive, string model, string manufacturer, string serialNumber) {
      this.Id = id;
      Label = label;
      this.Location = location;
      this.IsActive = isActive;
      this.Model = model;
      Manufacturer = manufacturer;
      SerialNumber = serialNumber;
    }
    public override string ToString() {
      // With Id 5, Model "M", Manufacturer "F", SerialNumber "S", Location "L" this yields "5:
      // M(F, s/n: S, L)".
      return this.Id.ToString() + ": " + this.Model + "(" + Manufacturer + ", s/n: " + SerialNumber + ", " + this.Location + ")";
    }
    public override bool Equals(object obj) {
      Asset other = obj as Asset;
      // A null or non-Asset argument casts to null, giving false.
      if (other == null) return false;
      else return this.Id == other.Id && Label == other.Label && this.Location == other.Location && this.IsActive == other.IsActive && this.Model == other.Model && Manufacturer == other.Manufacturer && SerialNumber == other.SerialNumber;
    }
    public override int GetHashCode() {
      // Every string field must be non-null, or calling GetHashCode on it throws.
      return this.Id.GetHashCode() ^ Label.GetHashCode() ^ this.Location.GetHashCode() ^ this.IsActive.GetHashCode() ^ this.Model.GetHashCode() ^ Manufacturer.GetHashCode() ^ SerialNumber.GetHashCode();
    }
  }
}
