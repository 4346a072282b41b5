// A teszt szerver mintafájlja.
public func CalmeRixTeszt() -> String {
  return "CalmeRix";
}
