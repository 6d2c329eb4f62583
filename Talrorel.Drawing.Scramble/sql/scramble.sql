-- The Scramble database: pictures, their fragment files, puzzles in play and high scores.
-- Keys read back through @@Identity after an insert are AUTO_INCREMENT.

CREATE TABLE scpics (
	pic_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	pic_fname VARCHAR(1000) NOT NULL,
	pic_date DATETIME NOT NULL,
	pic_slx INT NOT NULL,
	pic_sly INT NOT NULL,
	pic_inuse INT NOT NULL,
	pic_fragdir VARCHAR(1000) NOT NULL,
	pic_fragprefix VARCHAR(255) NOT NULL,
	pic_fragsuffix VARCHAR(255) NOT NULL,
	pic_name VARCHAR(255) NOT NULL,
	pic_comment VARCHAR(2000) NOT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE scfragments (
	frag_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	frag_pic INT NOT NULL,
	frag_x INT NOT NULL,
	frag_y INT NOT NULL,
	frag_fname VARCHAR(1000) NOT NULL,
	KEY (frag_pic)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE scpuzzles (
	pz_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	pz_pic INT NOT NULL,
	pz_session VARCHAR(255),
	pz_moves INT NOT NULL,
	pz_curx INT NOT NULL,
	pz_cury INT NOT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE scpuzzlefrag (
	pzf_puzzle INT NOT NULL,
	pzf_x INT NOT NULL,
	pzf_y INT NOT NULL,
	pzf_imx INT NOT NULL,
	pzf_imy INT NOT NULL,
	PRIMARY KEY (pzf_puzzle, pzf_x, pzf_y)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE scscores (
	sc_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	sc_name VARCHAR(255) NOT NULL,
	sc_picture VARCHAR(255) NOT NULL,
	sc_rows INT NOT NULL,
	sc_cols INT NOT NULL,
	sc_moves INT NOT NULL,
	sc_date DATETIME NOT NULL
) DEFAULT CHARSET=utf8mb4;
