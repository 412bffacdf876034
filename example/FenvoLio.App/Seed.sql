-- The HD rows that App.config's folder settings name.
INSERT INTO HD (PATH, MUSIC, JINGLES, SPOTS, RMS) VALUES ('audio/music', 1, 0, 0, 0);
INSERT INTO HD (PATH, MUSIC, JINGLES, SPOTS, RMS) VALUES ('audio/jingles', 0, 1, 0, 0);
INSERT INTO HD (PATH, MUSIC, JINGLES, SPOTS, RMS) VALUES ('audio/spots', 0, 0, 1, 0);
INSERT INTO HD (PATH, MUSIC, JINGLES, SPOTS, RMS) VALUES ('audio/rms', 0, 0, 0, 1);
-- One station, whose on-air database is made from src/Sql/OnAir.sql.
INSERT INTO RadioStations (DB) VALUES ('Radio1');
