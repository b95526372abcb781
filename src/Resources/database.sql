CREATE DATABASE IF NOT EXISTS bdseben;
USE bdseben;

CREATE TABLE IF NOT EXISTS empresa (
  id_empresa INT AUTO_INCREMENT PRIMARY KEY,
  rUTEmisor VARCHAR(12) NOT NULL,
  rznSocEmisor VARCHAR(100) NOT NULL,
  giroEmisor VARCHAR(80) NOT NULL,
  dirOrigen VARCHAR(70) NOT NULL,
  cmnaOrigen VARCHAR(20) NOT NULL,
  certificado VARCHAR(200) NOT NULL
);

CREATE TABLE IF NOT EXISTS ventas (
  id_venta INT AUTO_INCREMENT PRIMARY KEY,
  dte INT NOT NULL,
  folio INT NOT NULL,
  fchEmi DATETIME NOT NULL,
  total INT NOT NULL,
  exento INT NOT NULL,
  iva INT NOT NULL,
  neto INT NOT NULL,
  trackid BIGINT NOT NULL DEFAULT 0,
  estadosii VARCHAR(255) NOT NULL DEFAULT ''
);

CREATE OR REPLACE VIEW ver_enxml AS
  SELECT id_empresa, rUTEmisor, rznSocEmisor, giroEmisor, dirOrigen, cmnaOrigen, certificado FROM empresa;

DROP PROCEDURE IF EXISTS generar_ventas;
CREATE PROCEDURE generar_ventas(IN dt INT, IN xtotal INT, IN xexento INT, IN xiva INT, IN xneto INT, IN xtrackid BIGINT)
BEGIN
  DECLARE nfolio INT;
  SELECT IFNULL(MAX(folio), 0) + 1 INTO nfolio FROM ventas WHERE dte = dt;
  INSERT INTO ventas (dte, folio, fchEmi, total, exento, iva, neto, trackid)
    VALUES (dt, nfolio, NOW(), xtotal, xexento, xiva, xneto, xtrackid);
  SELECT folio, id_venta, fchEmi FROM ventas WHERE id_venta = LAST_INSERT_ID();
END;

CREATE USER IF NOT EXISTS 'user_velvivel'@'localhost' IDENTIFIED BY '<DB_PASSWORD>';
GRANT ALL PRIVILEGES ON bdseben.* TO 'user_velvivel'@'localhost';
