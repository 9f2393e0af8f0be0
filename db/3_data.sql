-- Seed: the five test categories. The page looks up their quantity boxes as
-- txt<name without spaces>_<ID> (txtMechanicalTest_1 ... txtCorrosion_5).
INSERT INTO tbTestCategory (TestCatID, TestCatNm, Quantity) VALUES
  (1, 'Mechanical Test', 0),
  (2, 'Chemical Test', 0),
  (3, 'Microstructure', 0),
  (4, 'Metallographic', 0),
  (5, 'Corrosion', 0);
